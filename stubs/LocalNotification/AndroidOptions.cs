// Replacement for Plugin.LocalNotification: the Android options of a request and the builder
// with which the app creates its channels at start.
using Microsoft.Maui.Hosting;
using Plugin.LocalNotification.AndroidOption;

namespace Plugin.LocalNotification.AndroidOption
{
    public enum AndroidPriority
    {
        Default = 0,
        High = 1
    }

    public enum AndroidImportance
    {
        Default = 3,
        High = 4
    }

    public class AndroidIcon
    {
        public AndroidIcon(string resourceName)
        {
            ResourceName = resourceName;
        }

        public string ResourceName { get; }
    }

    public class AndroidOptions
    {
        public string ChannelId { get; set; } = "default";
        public AndroidPriority Priority { get; set; }
        public AndroidIcon? IconSmallName { get; set; }
        public long[]? VibrationPattern { get; set; }
        public bool AutoCancel { get; set; } = true;
    }

    public class NotificationChannelRequest
    {
        public string Id { get; set; } = "default";
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public AndroidImportance Importance { get; set; }
    }

    public class AndroidLocalNotificationBuilder
    {
        public AndroidLocalNotificationBuilder AddChannel(NotificationChannelRequest channel)
        {
            // Only the id is kept. This stub ignores the channel's name, description and
            // importance, which the plugin passes to the Android channel it creates.
            LocalNotificationCenter.Current.CreateChannel(channel.Id);
            return this;
        }
    }
}

namespace Plugin.LocalNotification
{
    public class LocalNotificationBuilder
    {
        public LocalNotificationBuilder AddAndroid(Action<AndroidLocalNotificationBuilder> android)
        {
            android(new AndroidLocalNotificationBuilder());
            return this;
        }
    }

    public static class LocalNotificationExtensions
    {
        public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder, Action<LocalNotificationBuilder> configure)
        {
            configure(new LocalNotificationBuilder());
            return builder;
        }
    }
}
