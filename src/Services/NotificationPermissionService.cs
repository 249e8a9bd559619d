/*
 * Asks for the Android 13+ notification permission and reports whether notifications can be posted
 * right now. It returns true without asking on other platforms, when there is no current activity,
 * and below API 33. On API 33 and later it first uses the MAUI Permissions request, then rechecks
 * with ContextCompat. If the permission is still not granted, it issues a native request with code
 * 1000 and returns false, leaving the real answer to the activity's permission callback.
 */
using Android;
using Android.Content.PM;
using Microsoft.Maui.ApplicationModel;

namespace DaltaNia.Services;

public static class NotificationPermissionService
{
    public static async Task<bool> CheckAndRequestNotificationPermission()
    {
        return await RequestPermissionBasedOnPlatform();
    }
    
    private static async Task<bool> RequestPermissionBasedOnPlatform()
    {
        if (OperatingSystem.IsAndroid())
        {
            var activity = Platform.CurrentActivity;
            if (activity != null)
            {
                // Android 13+ richiede POST_NOTIFICATIONS esplicito
                if (OperatingSystem.IsAndroidVersionAtLeast(33))
                {
                    var hasPostNotifications = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
                    if (hasPostNotifications != PermissionStatus.Granted)
                    {
                        await Permissions.RequestAsync<Permissions.PostNotifications>();
                    }
                    
                    // Richiedi esplicitamente POST_NOTIFICATIONS
                    if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(activity, Android.Manifest.Permission.PostNotifications) != Permission.Granted)
                    {
                        AndroidX.Core.App.ActivityCompat.RequestPermissions(activity, new[] { Android.Manifest.Permission.PostNotifications }, 1000);
                        return false; // Il risultato arriverà via callback
                    }
                }
                return true;
            }
        }
        return true;
    }
}
