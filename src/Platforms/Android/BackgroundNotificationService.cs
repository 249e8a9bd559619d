using Android.App;
using Android.Content;
using Android.OS;
using DaltaNia.Models;
using DaltaNia.Services;

namespace DaltaNia.Platforms.Android;

/// <summary>
/// Foreground service that keeps checking the alerts service while the app sleeps: every minute
/// it asks for the logged-in user's messages and shows, once each, those created after it started.
/// </summary>
public class BackgroundNotificationService : Service
{
    private const int ForegroundNotificationId = 1001;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    private readonly HashSet<string> _shownIds = new();
    private CancellationTokenSource? _cancellation;
    private DateTime _startedAt;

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
            _startedAt = DateTime.UtcNow;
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
        var userDataService = services?.GetService<IUserDataService>();
        var uniqueId = userDataService?.GetUserId();
        if (string.IsNullOrEmpty(uniqueId))
            return;

        var apiService = services.GetRequiredService<IApiService>();
        var response = await apiService.CheckNotificationsAsync(new CheckMessagesRequest { uniqueid = uniqueId });
        if (response == null || !response.success || response.content == null)
            return;

        var localNotificationService = services.GetRequiredService<ILocalNotificationService>();
        foreach (var message in response.content)
        {
            if (message.creationdate?.ToUniversalTime() > _startedAt && _shownIds.Add(message.id))
            {
                await localNotificationService.ShowNotification(message);
            }
        }
    }
}
