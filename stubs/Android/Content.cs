// Stand-in for the Android OS API: Android.Content. The device's part of starting, stopping and
// listing services is done here for real, in this process.
using Android.App;

namespace Android.Content
{
    public class Context
    {
        public const string ActivityService = "activity";

        // The services running on this device, in start order
        internal static readonly List<Service> RunningServices = new();
        private static int _startId;

        /// <summary>
        /// Creates the service that the intent names if it is not running (OnCreate), then hands
        /// it the start (OnStartCommand).
        /// </summary>
        public ComponentName? StartForegroundService(Intent service)
        {
            Service? instance;
            bool created = false;
            lock (RunningServices)
            {
                instance = RunningServices.FirstOrDefault(s => s.GetType() == service.Component.Type);
                if (instance == null)
                {
                    instance = (Service)Activator.CreateInstance(service.Component.Type)!;
                    RunningServices.Add(instance);
                    created = true;
                }
            }
            if (created)
                instance.OnCreate();
            instance.OnStartCommand(service, StartCommandFlags.None, Interlocked.Increment(ref _startId));
            return service.Component;
        }

        public bool StopService(Intent name)
        {
            Service? instance;
            lock (RunningServices)
            {
                instance = RunningServices.FirstOrDefault(s => s.GetType() == name.Component.Type);
                if (instance != null)
                    RunningServices.Remove(instance);
            }
            instance?.OnDestroy();
            return instance != null;
        }

        public object? GetSystemService(string name)
        {
            return name == ActivityService ? new ActivityManager() : null;
        }
    }

    public class Intent
    {
        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(type);
        }

        public ComponentName Component { get; }
    }

    public class ComponentName
    {
        internal ComponentName(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        public string ClassName => Type.FullName!;
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}
