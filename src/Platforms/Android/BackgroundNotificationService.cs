using Android.App;
using Android.Content;
using Android.OS;
using DaltaNia.Services;
using DaltaNia.ViewModels;

namespace DaltaNia.Platforms.Android;

/// <summary>
/// Foreground service that keeps checking the alerts service while the app sleeps: every minute,
/// while a user is logged in, it reloads the message list, which alone decides what is new and
/// raises the device notifications.
/// </summary>
public class BackgroundNotificationService : Service
{
    private const int ForegroundNotificationId = 1001;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    private CancellationTokenSource? _cancellation;

    public override IBinder? OnBind(Intent? intent) => null;

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        // Android stops the app unless a started foreground service calls StartForeground soon
        var notification = new global::Android.App.Notification.Builder(this, "solbevex_notifications")
            .SetContentTitle("DaltaNia")
            .SetContentText("Controllo notifiche attivo")
            .SetSmallIcon(global::Android.Resource.Drawable.StatNotifySync)
            .Build();
        StartForeground(ForegroundNotificationId, notification);

        if (_cancellation == null)
        {
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            Task.Run(() => CheckLoop(token));
        }

        return StartCommandResult.Sticky;
    }

    public override void OnDestroy()
    {
        _cancellation?.Cancel();
        _cancellation = null;
        base.OnDestroy();
    }

    private async Task CheckLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await CheckMessages();
                await Task.Delay(CheckInterval, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // Un errore di rete non ferma il servizio: riprova al prossimo controllo
            }
        }
    }

    private async Task CheckMessages()
    {
        var services = IPlatformApplication.Current?.Services;
        if (services?.GetService<IUserDataService>()?.IsUserLoggedIn() != true)
            return;

        await services.GetRequiredService<NotificationsViewModel>().LoadNotificationsAsync(false);
    }
}
