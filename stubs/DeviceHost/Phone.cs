// Stand-in for the phone that runs the app: one main thread with its queue, dispatcher and timers,
// preferences in a JSON file, a browser that prints, the application and window handlers, pages
// created and shown as Shell navigates, dialogs answered from the user's input, and the
// notification shade. The app itself is the real MauiProgram.CreateMauiApp().
using System.Collections.Concurrent;
using DiagnosticListener = System.Diagnostics.DiagnosticListener;
using System.Reflection;
using System.Text.Json;
using Android.App;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Plugin.LocalNotification;
using MauiApplication = Microsoft.Maui.Controls.Application;

namespace DaltaNia.DeviceHost;

public sealed partial class Phone : IPlatformApplication
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _mainThread;
    private readonly TaskCompletionSource _ready = new();
    private TaskCompletionSource<string?>? _prompt;
    private DateTime _lastWork = DateTime.UtcNow;
    private int _working;
    private int _requests;
    private Page? _shownPage;

    public IServiceProvider Services { get; private set; } = null!;
    public IApplication Application => App;
    public App App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public Shell Shell => (Shell)Window.Page!;

    private Phone()
    {
        _mainThread = new Thread(RunMainThread) { IsBackground = true, Name = "main" };
        _mainThread.Start();
    }

    /// <summary>
    /// Turns the phone on and starts the app, as the platform does.
    /// </summary>
    public static Phone Start(string preferencesPath)
    {
        var phone = new Phone();
        DiagnosticListener.AllListeners.Subscribe(new Network(phone));
        phone.Run(() => phone.Boot(preferencesPath)).GetAwaiter().GetResult();
        phone.WaitIdle();
        return phone;
    }

    private void Boot(string preferencesPath)
    {
        Console.WriteLine($"[Telefono] preferenze in {preferencesPath}");
        DispatcherProvider.SetCurrent(new PhoneDispatcher(this));
        SetDefault(typeof(Preferences), new FilePreferences(preferencesPath));
        SetDefault(typeof(Browser), new PrintingBrowser());
        Platform.CurrentActivity = new Activity();

        var mauiApp = MauiProgram.CreateMauiApp();
        Services = mauiApp.Services;
        IPlatformApplication.Current = this;

        App = (App)Services.GetRequiredService<IApplication>();
        App.ModalPushed += (s, e) => Console.WriteLine($"[Toast] {string.Join(" ", Describe(e.Modal))}");
        var appHandler = new HostApplicationHandler();
        appHandler.SetMauiContext(new MauiContext(Services));
        App.Handler = appHandler;

        var windowContext = new MauiContext(new WindowServices(this));
        Window = (Window)((IApplication)App).CreateWindow(new ActivationState(windowContext));
        var windowHandler = new HostWindowHandler();
        windowHandler.SetMauiContext(windowContext);
        Window.Handler = windowHandler;
        Shell.Handler = new HostViewHandler(windowContext);
        Shell.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Shell.CurrentItem))
                ShowCurrentPage();
        };

        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        ShowCurrentPage();
    }

    private static void SetDefault(Type type, object implementation)
    {
        type.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { implementation });
    }

    /// <summary>
    /// Creates the page of the Shell's current content, as a platform does.
    /// </summary>
    private void ShowCurrentPage()
    {
        var content = Shell.CurrentItem?.CurrentItem?.CurrentItem;
        if (content == null)
            return;
        var page = ((IShellContentController)content).GetOrCreateContent();
        if (page.Handler == null)
            page.Handler = new HostViewHandler(Window.Handler!.MauiContext!);
        // Shell itself tells the page that it appears once its content exists
        _shownPage = page;
    }

    // The main thread: runs what is posted to it, one at a time
    private void RunMainThread()
    {
        SynchronizationContext.SetSynchronizationContext(new MainThreadContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref _working);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Telefono] eccezione non gestita: {ex}");
            }
            finally
            {
                _lastWork = DateTime.UtcNow;
                Interlocked.Decrement(ref _working);
            }
        }
    }

    internal bool IsMainThread => Thread.CurrentThread == _mainThread;

    internal void Post(Action action)
    {
        _lastWork = DateTime.UtcNow;
        _queue.Add(action);
    }

    /// <summary>
    /// Runs the work on the main thread and hands back its result.
    /// </summary>
    public Task<T> Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public Task Run(Action work) => Run(() => { work(); return true; });

    /// <summary>
    /// Waits until the main thread, the thread pool's queue and the network have had nothing to do
    /// for a moment (or ten seconds passed).
    /// </summary>
    public void WaitIdle()
    {
        var limit = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < limit)
        {
            Thread.Sleep(50);
            if (_queue.Count == 0 && _working == 0 && _requests == 0 && ThreadPool.PendingWorkItemCount == 0 && DateTime.UtcNow - _lastWork > TimeSpan.FromMilliseconds(400))
                return;
        }
    }

    /// <summary>
    /// The user's next line answers an open prompt; otherwise it is a command.
    /// </summary>
    public bool Send(string line)
    {
        var prompt = Interlocked.Exchange(ref _prompt, null);
        if (prompt != null)
        {
            Post(() => prompt.SetResult(string.IsNullOrEmpty(line) ? null : line));
            WaitIdle();
            Console.WriteLine(Look());
            return true;
        }
        return Execute(line);
    }

    private Task<bool> ShowAlert(AlertArguments alert)
    {
        Console.WriteLine($"[Avviso] {alert.Title}: {alert.Message} [{alert.Cancel}]");
        // Answers true at once without waiting, whereas on a device DisplayAlert waits for the
        // user's tap.
        return Task.FromResult(true);
    }

    private Task<string?> ShowPrompt(PromptArguments prompt)
    {
        Console.WriteLine($"[Domanda] {prompt.Title} {prompt.Message} (scrivi la risposta; riga vuota = {prompt.Cancel})");
        _prompt = new TaskCompletionSource<string?>();
        return _prompt.Task;
    }

    // The phone's network: a request in flight keeps the phone busy
    private sealed class Network(Phone phone) : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> value)
        {
            if (value.Key == "System.Net.Http.HttpRequestOut.Start")
                Interlocked.Increment(ref phone._requests);
            else if (value.Key == "System.Net.Http.HttpRequestOut.Stop")
            {
                phone._lastWork = DateTime.UtcNow;
                Interlocked.Decrement(ref phone._requests);
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }

    private sealed class MainThreadContext(Phone phone) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => phone.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (phone.IsMainThread)
                d(state);
            else
                phone.Run(() => d(state)).GetAwaiter().GetResult();
        }
    }

    private sealed class PhoneDispatcher(Phone phone) : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => !phone.IsMainThread;

        public bool Dispatch(Action action)
        {
            phone.Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => phone.Post(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new PhoneTimer(phone);

        public IDispatcher GetForCurrentThread() => this;
    }

    private sealed class PhoneTimer(Phone phone) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            Timer? timer = null;
            timer = new Timer(_ => phone.Post(() =>
            {
                if (_timer != timer)
                    return;
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, period);
            _timer = timer;
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// sharedName is ignored throughout, so all keys share one store; MAUI keeps a separate store
    /// for each shared name.
    /// </summary>
    private sealed class FilePreferences(string path) : IPreferences
    {
        private readonly Dictionary<string, string> _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_values) return _values.ContainsKey(key);
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_values) { _values.Remove(key); Save(); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_values) { _values.Clear(); Save(); }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            // A null value is stored as an empty string here, whereas MAUI's Preferences removes
            // the key instead.
            lock (_values) { _values[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!; Save(); }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_values)
                return _values.TryGetValue(key, out var value)
                    ? (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
                    : defaultValue;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(_values));
        }
    }

    private sealed class PrintingBrowser : IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            // Only prints the address; MAUI's Browser opens it in the device's browser.
            Console.WriteLine($"[Browser] apre {uri}");
            return Task.FromResult(true);
        }
    }

    // The window's services: the app's own, plus the dialogs that a platform shows
    private sealed class WindowServices(Phone phone) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => phone.Services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>((page, alert) => phone.ShowAlert(alert)),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string?>>((page, prompt) => phone.ShowPrompt(prompt)),
            _ => (phone.Services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"{serviceType} {serviceKey}");
    }

    private sealed class HostApplicationHandler : ApplicationHandler
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class HostWindowHandler : WindowHandler
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class HostViewHandler : ViewHandler<IView, object>
    {
        public HostViewHandler(IMauiContext context) : base(new PropertyMapper<IView, HostViewHandler>())
        {
            SetMauiContext(context);
        }

        /// <summary>
        /// The platform view is a bare object, so nothing is drawn; a real handler creates a native
        /// control.
        /// </summary>
        protected override object CreatePlatformView() => new();
    }
}
