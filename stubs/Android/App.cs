// Stand-in for the Android OS API: Android.App (application context, activity, services,
// activity manager, notifications).
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
        None = 0,
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }

        public abstract IBinder? OnBind(Intent? intent);

        /// <summary>
        /// The device shows the service's ongoing notification while it runs.
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
            // Only prints; Android makes the service foreground and shows the notification in the
            // status bar.
            Console.WriteLine($"[Android] servizio in primo piano: {notification.Title} - {notification.Text}");
        }
    }

    public class ActivityManager
    {
        public IList<RunningServiceInfo> GetRunningServices(int maxNum)
        {
            lock (Context.RunningServices)
            {
                return Context.RunningServices.Take(maxNum)
                    .Select(s => new RunningServiceInfo { Service = new ComponentName(s.GetType()) })
                    .ToList();
            }
        }

        public class RunningServiceInfo
        {
            public ComponentName Service { get; set; } = null!;
        }
    }

    public class Notification
    {
        public string? Title { get; private set; }
        public string? Text { get; private set; }

        public class Builder
        {
            private readonly Notification _notification = new();

            /// <summary>
            /// Context and channel id are ignored; Android posts the notification on that channel.
            /// </summary>
            public Builder(Context context, string channelId)
            {
            }

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                // The icon is dropped; Android shows it in the status bar.
                return this;
            }

            public Notification Build() => _notification;
        }
    }
}

namespace Android.OS
{
    public interface IBinder
    {
    }
}
