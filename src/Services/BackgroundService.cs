/*
 * Starts, stops and checks the Android foreground service that runs BackgroundNotificationService,
 * behind the platform-neutral IBackgroundService calls. Each public call forwards to a private
 * Android helper. Start and stop build the same explicit Intent from the application context and
 * return failures as faulted tasks, so callers see them when awaiting. The running check asks
 * ActivityManager for running services and reports false on any error.
 */
using System.Threading.Tasks;

namespace DaltaNia.Services
{
    public class BackgroundService : IBackgroundService
    {
        private readonly IUserDataService _userDataService;
        
        public BackgroundService(IUserDataService userDataService)
        {
            _userDataService = userDataService;
        }
        
        public Task StartBackgroundService()
        {
            return StartAndroidBackgroundService();
        }
        
        public Task StopBackgroundService()
        {
            return StopAndroidBackgroundService();
        }
        
        public bool IsBackgroundServiceRunning()
        {
            return IsAndroidBackgroundServiceRunning();
        }
        
        private Task StartAndroidBackgroundService()
        {
            try
            {
                var context = global::Android.App.Application.Context;
                var intent = new global::Android.Content.Intent(context, 
                    typeof(global::DaltaNia.Platforms.Android.BackgroundNotificationService));
                
                // The task completes as soon as the start request is issued, not when the service
                // is actually running.
                context.StartForegroundService(intent);
                
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Returning a faulted task instead of throwing keeps the exception out of the
                // synchronous call and surfaces it at the caller's await.
                return Task.FromException(ex);
            }
        }
        
        private Task StopAndroidBackgroundService()
        {
            try
            {
                var context = global::Android.App.Application.Context;
                var intent = new global::Android.Content.Intent(context, 
                    typeof(global::DaltaNia.Platforms.Android.BackgroundNotificationService));
                
                context.StopService(intent);
                
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }
        
        private bool IsAndroidBackgroundServiceRunning()
        {
            try
            {
                var context = global::Android.App.Application.Context;
                var activityManager = context.GetSystemService(global::Android.Content.Context.ActivityService) as global::Android.App.ActivityManager;
                
                if (activityManager == null)
                    return false;
                
                // int.MaxValue asks for every running service, so the loop sees the whole list.
                var runningServices = activityManager.GetRunningServices(int.MaxValue);
                foreach (var service in runningServices)
                {
                    // A substring match on the class name: any running service whose fully
                    // qualified name contains BackgroundNotificationService counts as running.
                    if (service.Service.ClassName.Contains(nameof(global::DaltaNia.Platforms.Android.BackgroundNotificationService)))
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch (Exception)
            {
                // Any failure during the lookup reports not running instead of propagating.
                return false;
            }
        }
    }
}
