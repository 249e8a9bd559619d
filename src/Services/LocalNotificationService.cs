/*
 * Shows local notifications through Plugin.LocalNotification and reacts when the user taps one.
 * ShowNotification and ShowSimpleNotification build a NotificationRequest with the same Android
 * channel, high priority and vibration. They differ in icon, and only ShowNotification attaches
 * ReturningData of the form "notification_id:X;website_id:Y". Once InitializeNotificationHandlers
 * has subscribed to the tap event, Current_NotificationActionTapped parses that string on the main
 * thread. It hands both ids to the optional action service, or falls back to a toast and Shell
 * navigation to NotificationsPage. Errors while showing are reported by toast; errors while
 * handling taps or clearing are swallowed.
 */
using DaltaNia.Models;
using Plugin.LocalNotification;
using Plugin.LocalNotification.AndroidOption;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace DaltaNia.Services;

public class LocalNotificationService : ILocalNotificationService
{
    private readonly IUserDataService _userDataService;
    private readonly IToastService _toastService;
    /// <summary>
    /// Optional dependency; when it is null, a tap carrying both ids shows a toast and navigates
    /// directly instead of delegating.
    /// </summary>
    private readonly INotificationActionService? _notificationActionService;
    
    public LocalNotificationService(IUserDataService userDataService, IToastService toastService, INotificationActionService? notificationActionService = null)
    {
        _userDataService = userDataService;
        _toastService = toastService;
        _notificationActionService = notificationActionService;
    }
    
    public async Task ShowNotification(Notification notification)
    {
        try
        {
            // Random.Next excludes its upper bound, so ids range from 1000 to 9998. The Android
            // vibration pattern alternates wait and vibrate times in milliseconds: no delay, 500
            // on, 500 off, 500 on.
            var localNotification = new NotificationRequest
            {
                Title = notification.title,
                Description = notification.text,
                NotificationId = new Random().Next(1000, 9999),
                CategoryType = NotificationCategoryType.Status,
                Android = new AndroidOptions
                {
                    VibrationPattern = new long[] { 0, 500, 500, 500 },
                    Priority = AndroidPriority.High, // Priorità alta per visibilità
                    IconSmallName = new AndroidIcon("drawable/ic_logo_notifica"),
                    ChannelId = "solbevex_notifications", // ID del canale
                    AutoCancel = true
                },
                iOS = new Plugin.LocalNotification.iOSOption.iOSOptions
                {
                    HideForegroundAlert = false
                }
            };
            
            // Salva le informazioni del notification ID e website ID nei dati di ritorno per la navigazione
            var userData = await _userDataService.GetUserDataAsync();
            if (userData != null)
            {
                // The key names and the ';' and ':' separators must match the parser in
                // Current_NotificationActionTapped. Note that website_id carries userData.id.
                // Without ReturningData, a tap goes straight to NotificationsPage.
                localNotification.ReturningData = $"notification_id:{notification.id};website_id:{userData.id}";
            }

            // An exception here or while building the request is caught below and shown as a
            // five-second toast prefixed with the error text.
            await LocalNotificationCenter.Current.Show(localNotification);
        }
        catch (Exception ex)
        {
            await _toastService.ShowToastAsync($"Errore notifica: {ex.Message}", TimeSpan.FromSeconds(5));
        }
    }
    
    /// <summary>
    /// Mostra una notifica semplice con l'icona notification_icon_simple
    /// </summary>
    public async Task ShowSimpleNotification(string title, string message)
    {
        try
        {
            // Uses the same request settings as ShowNotification but with another small icon and
            // no ReturningData, so tapping it takes the handler's empty-data path to
            // NotificationsPage.
            var localNotification = new NotificationRequest
            {
                Title = title,
                Description = message,
                NotificationId = new Random().Next(1000, 9999),
                CategoryType = NotificationCategoryType.Status,
                Android = new AndroidOptions
                {
                    VibrationPattern = new long[] { 0, 500, 500, 500 },
                    Priority = AndroidPriority.High, // Priorità alta per visibilità
                    IconSmallName = new AndroidIcon("drawable/notification_icon_simple"), // Icona semplice
                    ChannelId = "solbevex_notifications",
                    AutoCancel = true
                },
                iOS = new Plugin.LocalNotification.iOSOption.iOSOptions
                {
                    HideForegroundAlert = false
                }
            };
            await LocalNotificationCenter.Current.Show(localNotification);
        }
        catch (Exception ex)
        {
            await _toastService.ShowToastAsync($"Errore notifica semplice: {ex.Message}", TimeSpan.FromSeconds(5));
        }
    }
    
    /// <summary>
    /// Inizializza i gestori eventi per le notifiche
    /// </summary>
    public void InitializeNotificationHandlers()
    {
        // Each call adds one more subscription, so two calls run the handler twice per tap;
        // without a call, taps are not handled here. Exceptions from subscribing are ignored.
        try
        {
            // Sottoscrivi all'evento quando l'utente tocca una notifica
            LocalNotificationCenter.Current.NotificationActionTapped += Current_NotificationActionTapped;
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Gestisce il tap su una notifica per navigare alla pagina delle notifiche
    /// </summary>
    /// <param name="e">Argomenti dell'evento</param>
    private async void Current_NotificationActionTapped(Plugin.LocalNotification.EventArgs.NotificationActionEventArgs e)
    {
        // The toast and Shell navigation touch the UI, so all handling runs on the main thread.
        // The handler is async void, so the inner try keeps exceptions from escaping it.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // Recupera i dati di ritorno dalla notifica
                if (!string.IsNullOrEmpty(e.Request.ReturningData))
                {
                    // Parsing dei dati nel formato "notification_id:123;website_id:456"
                    var parts = e.Request.ReturningData.Split(';');
                    string? notificationId = null;
                    string? websiteId = null;
                    
                    foreach (var part in parts)
                    {
                        // Example: "notification_id:123;website_id:456" yields "123" and "456". A
                        // segment with no colon, or with extra colons such as "website_id:a:b",
                        // gives a length other than 2 and is skipped. Unknown keys are ignored,
                        // and a repeated key keeps its last value.
                        var keyValue = part.Split(':');
                        if (keyValue.Length == 2)
                        {
                            if (keyValue[0] == "notification_id")
                                notificationId = keyValue[1];
                            else if (keyValue[0] == "website_id")
                                websiteId = keyValue[1];
                        }
                    }
                    
                    // If either id is missing or empty, the tap still navigates to
                    // NotificationsPage, without a toast.
                    if (!string.IsNullOrEmpty(notificationId) && !string.IsNullOrEmpty(websiteId))
                    {
                        // Usa il servizio centralizzato per gestire l'azione
                        if (_notificationActionService != null)
                        {
                            await _notificationActionService.HandleNotificationAction(notificationId, websiteId);
                        }
                        else
                        {
                            // Fallback diretto se il servizio non è disponibile
                            await _toastService.ShowToastAsync($"Notifica {notificationId} aperta", null);
                            await Shell.Current.GoToAsync("//NotificationsPage");
                        }
                    }
                    else
                    {
                        // Fallback: naviga comunque alle notifiche
                        await Shell.Current.GoToAsync("//NotificationsPage");
                    }
                }
                else
                {
                    // Fallback: naviga comunque alle notifiche
                    await Shell.Current.GoToAsync("//NotificationsPage");
                }
            }
            catch (Exception)
            {
                // Fallback in caso di errore: naviga comunque alle notifiche
                try 
                {
                    // After any failure, navigation is tried once more; a second failure is
                    // discarded.
                    await Shell.Current.GoToAsync("//NotificationsPage");
                }
                catch
                {
                    // Se anche questo fallisce, non fare altro
                }
            }
        });
    }
    
    /// <summary>
    /// Cancella tutte le notifiche
    /// </summary>
    public void ClearAllNotifications()
    {
        try
        {
            // Exceptions from clearing are ignored, so this method does not throw.
            LocalNotificationCenter.Current.ClearAll();
        }
        catch (Exception)
        {
        }
    }
}
