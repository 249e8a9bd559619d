// Replacement for Plugin.LocalNotification: the device's notification shade. A shown request is
// kept and printed; a request on a channel that was never created is not shown; the device can
// tap a shown notification, which raises NotificationActionTapped.
using Plugin.LocalNotification.EventArgs;

namespace Plugin.LocalNotification
{
    public delegate void NotificationActionTappedEventHandler(NotificationActionEventArgs e);

    public static class LocalNotificationCenter
    {
        public static NotificationShade Current { get; } = new();
    }

    public class NotificationShade
    {
        private readonly List<NotificationRequest> _shown = new();
        private readonly HashSet<string> _channels = new();

        public event NotificationActionTappedEventHandler? NotificationActionTapped;

        /// <summary>
        /// The notifications in the shade, oldest first.
        /// </summary>
        public IReadOnlyList<NotificationRequest> Shown
        {
            get { lock (_shown) return _shown.ToList(); }
        }

        public Task<bool> Show(NotificationRequest request)
        {
            lock (_shown)
            {
                if (!_channels.Contains(request.Android.ChannelId))
                    return Task.FromResult(false);
                _shown.RemoveAll(n => n.NotificationId == request.NotificationId);
                _shown.Add(request);
            }
            Console.WriteLine($"[Notifica] {request.Title}: {request.Description}");
            return Task.FromResult(true);
        }

        public bool ClearAll()
        {
            lock (_shown)
                _shown.Clear();
            return true;
        }

        /// <summary>
        /// The user taps a shown notification: an auto-cancel one leaves the shade.
        /// </summary>
        public void Tap(NotificationRequest request)
        {
            lock (_shown)
            {
                if (request.Android.AutoCancel)
                    _shown.Remove(request);
            }
            NotificationActionTapped?.Invoke(new NotificationActionEventArgs { Request = request });
        }

        internal void CreateChannel(string id)
        {
            lock (_shown)
                _channels.Add(id);
        }
    }

    public enum NotificationCategoryType
    {
        None,
        Status
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ReturningData { get; set; } = string.Empty;
        public NotificationCategoryType CategoryType { get; set; }
        public AndroidOption.AndroidOptions Android { get; set; } = new();
        public iOSOption.iOSOptions iOS { get; set; } = new();
    }
}

namespace Plugin.LocalNotification.EventArgs
{
    public class NotificationActionEventArgs
    {
        public NotificationRequest Request { get; init; } = null!;
    }
}

namespace Plugin.LocalNotification.iOSOption
{
    public class iOSOptions
    {
        public bool HideForegroundAlert { get; set; }
    }
}
