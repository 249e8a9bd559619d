// Stand-in for the Android OS API: manifest names, framework resources, AndroidX permission
// helpers, and MAUI's Platform.CurrentActivity, which exists only in MAUI's Android build.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }

    public static class Resource
    {
        public static class Drawable
        {
            public const int StatNotifySync = 17301656;
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        // Permissions that the user has granted on this device
        internal static readonly HashSet<string> Granted = new();

        public static Permission CheckSelfPermission(Context context, string permission)
        {
            lock (Granted)
                return Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// The device asks the user, who grants the permissions.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Console.WriteLine($"[Android] permesso concesso: {string.Join(", ", permissions)}");
            lock (AndroidX.Core.Content.ContextCompat.Granted)
                AndroidX.Core.Content.ContextCompat.Granted.UnionWith(permissions);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatform
    {
        private static Activity? _currentActivity;

        extension(Platform)
        {
            /// <summary>
            /// The activity in front, set by the device.
            /// </summary>
            public static Activity? CurrentActivity
            {
                get => _currentActivity;
                set => _currentActivity = value;
            }
        }
    }
}
