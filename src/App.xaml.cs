/*
 * Starts the app with the shell as its main page, then on start resolves the notification and
 * background services from the handler's service container, registers notification handlers and
 * starts background work. On sleep, background work is restarted only if it reports it isn't
 * running. Start-up failures go to the injected error handler, while sleep failures are ignored.
 */
using DaltaNia.Services;

namespace DaltaNia;
public partial class App : Application
{
    private readonly IErrorHandlingService _errorHandlingService;
    private IBackgroundService _backgroundService;
    private ILocalNotificationService _localNotificationService;

    public App(IErrorHandlingService errorHandlingService)
    {
        InitializeComponent();
        _errorHandlingService = errorHandlingService;

        MainPage = new AppShell();
    }

    protected override async void OnStart()
    {
        base.OnStart();
        try
        {
            // GetService returns null for an unregistered service, so each service is null-checked
            // before use.
            _localNotificationService = Handler.MauiContext.Services.GetService<ILocalNotificationService>();
            _localNotificationService?.InitializeNotificationHandlers();
            
            _backgroundService = Handler.MauiContext.Services.GetService<IBackgroundService>();

            if (_backgroundService != null)
            {
                await _backgroundService.StartBackgroundService();
            }

        }
        catch (Exception ex)
        {
            _errorHandlingService?.HandleExceptionAsync(ex, "Errore durante l'inizializzazione dell'app", "Error");
        }
    }

    protected override async void OnSleep()
    {
        base.OnSleep();
        try
        {
            // This stays null if OnStart failed before assigning it, and then nothing is
            // restarted.
            if (_backgroundService != null && !_backgroundService.IsBackgroundServiceRunning())
            {
                await _backgroundService.StartBackgroundService();
            }
        }
        catch (Exception)
        {
            // Ignora l'errore durante lo sleep, non è critico
        }
    }

    protected override void OnResume()
    {
        base.OnResume();
    }
}
