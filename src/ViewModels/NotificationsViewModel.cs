/*
 * Drives the notifications page: it polls the server for the user's notifications on a dispatcher
 * timer, mirrors the result into an observable list, and raises device notifications for items
 * that were not in the list before. Loads can come from the timer, from the page appearing or from
 * the user. A shared IsBusy flag and the time of the last successful load keep those loads from
 * overlapping or repeating too quickly. Per-item commands open, archive or reply to a notification
 * through IApiService. Logoff tears down polling, the background service and stored user data
 * before returning to the login page.
 */
using System.Collections.ObjectModel;
using System.Web;
using System.Windows.Input;
using DaltaNia.Models;
using DaltaNia.Services;
using DaltaNia.Platforms.Android;
using Android.Content;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;

namespace DaltaNia.ViewModels;

public class NotificationsViewModel : BaseViewModel
{
    private readonly IApiService _apiService;
    private readonly IUserDataService _userDataService;
    private readonly ILocalNotificationService _localNotificationService;
    private readonly IErrorHandlingService _errorHandlingService;
    private readonly IToastService _toastService;
    private ObservableCollection<Notification> _notifications;
    private IDispatcherTimer? _pollingTimer;
    private string _websiteTitle;
    private string _displayName;
    private string _faviconUrl;
    /// <summary>
    /// Polling interval in minutes, applied through TimeSpan.FromMinutes; the default is 1.
    /// </summary>
    private int _pollingInterval = 1;
    private bool _notificationsSilenced = false;
    private string _notificationsSilencedText;
    private string _lastCheckTime = string.Empty;
    /// <summary>
    /// Only a successful load advances it. The initial DateTime.MinValue lets the first automatic
    /// load pass the 3-second throttle.
    /// </summary>
    private DateTime _lastUpdateTime = DateTime.MinValue; // Tiene traccia dell'ultimo aggiornamento
    
    /// <summary>
    /// Dispose clears all subscribers by setting the event to null.
    /// </summary>
    public event EventHandler? ClosePopupRequested;
    
    public ObservableCollection<Notification> Notifications
    {
        get => _notifications;
        set => SetProperty(ref _notifications, value);
    }
    
    public string WebsiteTitle
    {
        get => _websiteTitle;
        set => SetProperty(ref _websiteTitle, value);
    }
    
    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }
    
    public string FaviconUrl
    {
        get => _faviconUrl;
        set => SetProperty(ref _faviconUrl, value);
    }
    
    public int PollingInterval
    {
        get => _pollingInterval;
        set
        {
            // SetProperty returns true only when the value actually changes, so setting the same
            // interval neither restarts the timer nor shows the toast. Before polling starts, the
            // new value is just stored and later picked up by StartPolling.
            if (SetProperty(ref _pollingInterval, value))
            {
                UpdatePollingTimer();
            }
        }
    }
    
    public bool NotificationsSilenced
    {
        get => _notificationsSilenced;
        set
        {
            if (SetProperty(ref _notificationsSilenced, value))
            {
                // The label offers the opposite action: when silenced it shows the enable-sound
                // text, when not silenced the disable-sound text.
                NotificationsSilencedText = value ? "Attiva suono notifiche" : "Disattiva suono notifiche";
            }
        }
    }
    
    public string NotificationsSilencedText
    {
        get => _notificationsSilencedText;
        set => SetProperty(ref _notificationsSilencedText, value);
    }
    
    public string LastCheckTime
    {
        get => _lastCheckTime;
        set => SetProperty(ref _lastCheckTime, value);
    }
    
    public ICommand RefreshCommand { get; }
    public ICommand OpenLinkCommand { get; }
    public ICommand ManualCheckCommand { get; }
    public ICommand LogoffCommand { get; }
    public ICommand SetPollingIntervalCommand { get; }
    public ICommand ToggleSilenceCommand { get; }
    
    public NotificationsViewModel(
        IApiService apiService, 
        IUserDataService userDataService,
        ILocalNotificationService localNotificationService,
        IErrorHandlingService errorHandlingService,
        IToastService toastService)
    {
        Title = "Notifications";
        _apiService = apiService;
        _userDataService = userDataService;
        _localNotificationService = localNotificationService;
        _errorHandlingService = errorHandlingService;
        _toastService = toastService;
        
        Notifications = new ObservableCollection<Notification>();
        // Set directly because the NotificationsSilenced setter updates the text only on a change,
        // and the initial false would never trigger it.
        NotificationsSilencedText = _notificationsSilenced ? "Attiva suono notifiche" : "Disattiva suono notifiche";
        
        RefreshCommand = new Command(async () => await LoadNotificationsAsync(true));
        OpenLinkCommand = new Command<Notification>(async (notification) => await OpenNotificationLink(notification));
        ManualCheckCommand = new Command(async () => await ManualCheckNotifications());
        LogoffCommand = new Command(async () => await PerformLogoff());
        // The parameter is a number of minutes as text, so "5" sets a five-minute interval through
        // PollingInterval.
        SetPollingIntervalCommand = new Command<string>((interval) => PollingInterval = int.Parse(interval));
        ToggleSilenceCommand = new Command(() => NotificationsSilenced = !NotificationsSilenced);
        ArchiveNotificationCommand = new Command<Notification>(async (notification) => await ArchiveNotification(notification));
        ReplyToNotificationCommand = new Command<Notification>(async (notification) => await ReplyToNotification(notification));
    }
    
    private void StartPolling()
    {
        _pollingTimer = Application.Current.Dispatcher.CreateTimer();
        // UpdatePollingTimer sets the interval and starts the timer, also showing the interval
        // toast, before the Tick handler is attached.
        UpdatePollingTimer();
        
        // Timer ticks count as automatic loads, so they obey the 3-second throttle and may raise
        // device notifications.
        _pollingTimer.Tick += async (s, e) => await LoadNotificationsAsync(false);
        
        _pollingTimer.Start();
    }
    
    private void UpdatePollingTimer()
    {
        if (_pollingTimer != null)
        {
            // Stopping and restarting makes the new interval count from now. Switching to 5
            // minutes puts the next tick 5 minutes after the change.
            _pollingTimer.Stop();
            _pollingTimer.Interval = TimeSpan.FromMinutes(_pollingInterval);
            _pollingTimer.Start();
            
            // Mostra un messaggio sottile di conferma su Android
            MainThread.BeginInvokeOnMainThread(async () => 
            {
                await _toastService.ShowToastAsync($"Intervallo impostato: {_pollingInterval} minuti");
            });
        }
    }
    
    private async Task ManualCheckNotifications()
    {
        await LoadNotificationsAsync(true);
        // The toast appears once the load returns, whatever its outcome, because skipped or
        // timed-out loads return without signalling.
        await _toastService.ShowToastAsync("Controllo notifiche completato");
    }
    
    private async Task PerformLogoff()
    {
        try
        {
            // The timer is stopped first so no tick starts a load after user data is cleared.
            // Setting it to null lets OnAppearing start fresh polling after the next login.
            _pollingTimer?.Stop();
            _pollingTimer = null;
            
            // Kill the background service
            var context = Platform.CurrentActivity ?? global::Android.App.Application.Context;
            if (context != null)
            {
                // Stops the Android service with the same explicit Intent that BackgroundService
                // uses. The current activity is preferred as context, with the application context
                // as fallback.
                var intent = new Intent(context, typeof(BackgroundNotificationService));
                context.StopService(intent);
            }
            
            if (Notifications != null)
            {
                Notifications.Clear();
            }
            
            _localNotificationService.ClearAllNotifications();
            
            WebsiteTitle = string.Empty;
            DisplayName = string.Empty;
            FaviconUrl = string.Empty;
            LastCheckTime = string.Empty;
            // Resetting to MinValue lets the first automatic load after the next login bypass the
            // throttle.
            _lastUpdateTime = DateTime.MinValue;
            
            _userDataService.ClearUserData();
            
            // Notify the view to close the popup before navigation
            ClosePopupRequested?.Invoke(this, EventArgs.Empty);
            
            // The // prefix makes this an absolute Shell route, replacing the navigation stack
            // with the login page.
            await Shell.Current.GoToAsync("//LoginPage");
            
            await _toastService.ShowToastAsync("Logout effettuato con successo");
        }
        catch (Exception ex)
        {
            // A failure at any step skips the remaining steps and shows the fixed logout error
            // message.
            await _errorHandlingService.HandleExceptionAsync(ex, "Errore durante il logout", "Errore");
        }
    }
    
    // Called when the view appears
    public void OnAppearing()
    {
        try
        {
            // Header values are re-read from stored user data every time the page appears.
            WebsiteTitle = _userDataService.GetWebsiteTitle();
            DisplayName = _userDataService.GetDisplayName();
            FaviconUrl = _userDataService.GetFaviconUrl();
            LastCheckTime = _userDataService.FormatDateTimeWithItalianTimeZone(DateTime.Now);
            
            // Ensure polling is running
            if (_pollingTimer == null)
            {
                // Polling is created once and survives later appearances; only logoff and Dispose
                // set the timer back to null.
                StartPolling();
            }
            
            // Force refresh data
            Task.Run(async () => await LoadNotificationsAsync(false));
        }
        catch (Exception)
        {
            // Silenzia le eccezioni anche qui
        }
    }
    
    public async Task LoadNotificationsAsync(bool isUserInitiated = false)
    {
        // Evita aggiornamenti troppo frequenti, ma permetti sempre aggiornamenti manuali
        var canLoad = await MainThread.InvokeOnMainThreadAsync(() => 
        {
            // Se l'aggiornamento non è manuale ed è troppo ravvicinato, azzera lo stato di caricamento
            if (!isUserInitiated && (DateTime.Now.Subtract(_lastUpdateTime).TotalSeconds < 3))
            {
                // Example: with the last successful load at 10:00:00 and a tick at 10:00:02, the
                // gap is 2 seconds, under 3, so the load is skipped. A manual refresh at the same
                // moment still proceeds.
                IsBusy = false;
                return false;
            }
            
            // This check-and-set runs on the main thread, so two loads cannot both claim IsBusy.
            if (IsBusy) return false;
            IsBusy = true;
            return true;
        });
        // From here IsBusy belongs to this call, and the finally block releases it on every exit
        // path.
        if (!canLoad) return;
        
        try
        {
            var uniqueId = _userDataService.GetUserId();
            
            // With no stored user id there is nothing to query, so the user is sent to the login
            // page. The finally block clears IsBusy again afterwards.
            if (string.IsNullOrEmpty(uniqueId))
            {
                await MainThread.InvokeOnMainThreadAsync(async () => 
                {
                    IsBusy = false;
                    await Shell.Current.GoToAsync("//LoginPage");
                });
                return;
            }
            
            var request = new CheckMessagesRequest { uniqueid = uniqueId };
            
            // Aggiungi un timeout per evitare che il metodo blocchi per troppo tempo
            var timeoutTask = Task.Delay(5000); // 5 secondi di timeout
            // The API call is not cancelled on timeout. It keeps running, and its result or
            // exception is never observed here.
            var apiTask = _apiService.CheckNotificationsAsync(request);
            
            // Attendi il primo dei due task che si completa
            var completedTask = await Task.WhenAny(apiTask, timeoutTask);
            
            // Se il completamento del task è il task di timeout, salta questa iterazione
            if (completedTask == timeoutTask)
            {
                // IsBusy is cleared here and again in finally, both times on the main thread.
                await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
                return;
            }
            
            // Awaiting the finished task yields its result, or rethrows its exception into the
            // catch below.
            var response = await apiTask;
            
            // A null or unsuccessful response leaves the list and LastCheckTime untouched and does
            // not advance the throttle time.
            if (response != null && response.success)
            {
                await MainThread.InvokeOnMainThreadAsync(() => 
                {
                    try 
                    {
                        // Identifica le notifiche nuove (che non esistono tra quelle attuali)
                        var existingIds = new HashSet<string>(Notifications.Select(n => n.id));
                        // Computed before the list is replaced. Example: current ids {a, b} and
                        // response {b, c, d} give new items [c, d], and the list becomes b, c, d.
                        // An item the server no longer returns is dropped without notice.
                        var newNotifications = response.content.Where(n => !existingIds.Contains(n.id)).ToList();
                        
                        // Sostituisce la lista delle notifiche con quella ricevuta
                        Notifications.Clear();
                        foreach (var notification in response.content)
                        {
                            Notifications.Add(notification);
                        }
                        
                        // Aggiorna il timestamp dell'ultimo aggiornamento
                        _lastUpdateTime = DateTime.Now;

                        LastCheckTime = _userDataService.FormatDateTimeWithItalianTimeZone(DateTime.Now);
                        
                        // Solo mostra le notifiche del dispositivo per le notifiche nuove
                        // e solo se l'utente non ha richiesto manualmente l'aggiornamento
                        if (newNotifications.Count > 0 && !isUserInitiated)
                        {
                            // Mostra le notifiche del dispositivo nel thread UI principale
                            ShowDeviceNotifications(newNotifications);
                        }
                    }
                    catch (Exception)
                    {
                        // Silenzia le eccezioni durante l'aggiornamento dell'UI
                        return;
                    }
                });
            }
        }
        catch (Exception)
        {
            // Silenzia l'errore senza mostrare informazioni all'utente
            return;
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }
    
    private async Task OpenNotificationLink(Notification notification)
    {
        // Nothing happens for a null notification or one without a link.
        if (notification == null || string.IsNullOrEmpty(notification.link))
            return;
            
        try
        {
            await Browser.Default.OpenAsync(notification.link);
            
            // Only the first opening marks the item read. retrieve_date is set locally before the
            // server call, so a later opening skips the call even if this one fails.
            if (notification.retrieve_date == null)
            {
                notification.retrieve_date = DateTime.Now;
                await _apiService.MarkNotificationAsReadAsync(notification.id);
            }
        }
        catch (Exception ex)
        {
            await _errorHandlingService.HandleExceptionAsync(ex, "Non è stato possibile aprire il link.", "Errore");
        }
    }
    
    private async Task ArchiveNotification(Notification notification)
    {
        if (notification == null)
            return;
            
        try
        {
            var archiveRequest = new ArchiveNotificationRequest
            {
                uniqueid = _userDataService.GetUserId(),
                notificationid = notification.id
            };
            
            // The request is built here with the user id from stored user data, then sent through
            // the request-taking overload.
            var response = await _apiService.ArchiveNotificationAsync(archiveRequest);
            
            if (response != null && response.success)
            {
                // Removes this exact instance; the rest of the list stays as it is until the next
                // load.
                Notifications.Remove(notification);
                
                await _toastService.ShowToastAsync("Notifica archiviata con successo");
            }
            else
            {
                // With no response, the shown text falls back to Errore sconosciuto. The second
                // argument is only a log prefix and never reaches the dialog.
                await _errorHandlingService.HandleErrorAsync(response?.message ?? "Errore sconosciuto", "Impossibile archiviare la notifica");
            }
        }
        catch (Exception ex)
        {
            await _errorHandlingService.HandleExceptionAsync(ex, "Si è verificato un errore durante l'archiviazione della notifica.", "Errore");
        }
    }
    
    /// <summary>
    /// Stops polling and releases the list and popup subscribers; afterwards Notifications returns
    /// null.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Ferma il timer
            _pollingTimer?.Stop();
            _pollingTimer = null;
            
            // Rilascia riferimenti alle raccolte
            if (Notifications != null)
            {
                Notifications.Clear();
                // Assigned to the field rather than the property, so no change notification is
                // raised for the null.
                _notifications = null;
            }
            
            // Pulisci la comunicazione del popup
            ClosePopupRequested = null;
        }
        catch (Exception)
        {
            // Silenzia l'eccezione
        }
    }
    
    private async Task ReplyToNotification(Notification notification)
    {
        if (notification == null)
            return;
            
        try
        {
            // DisplayPromptAsync yields null on cancel, which the blank check below treats like
            // empty input.
            string replyText = await Shell.Current.DisplayPromptAsync("Risposta alla notifica", "Inserisci la tua risposta:", "Invia", "Annulla");
            
            if (string.IsNullOrWhiteSpace(replyText))
                return;
                
            var replyRequest = new ReplyNotificationRequest
            {
                uniqueid = _userDataService.GetUserId(),
                notificationid = notification.id,
                text = replyText
            };
            
            var response = await _apiService.ReplyToNotificationAsync(replyRequest);
            
            if (response != null && response.success)
            {
                // The local item is updated at once, so the view shows the reply before the reload
                // replaces the item.
                notification.hasreplied = true;
                notification.reply_date = DateTime.Now;
                
                await _toastService.ShowToastAsync("Risposta inviata con successo");
                
                // Called with isUserInitiated at its default of false, so this reload is throttled
                // within 3 seconds of the last one and can raise device notifications for new
                // items.
                await LoadNotificationsAsync();
            }
            else
            {
                // Example: message Timeout with errorcode E1 yields the base text, a blank line,
                // Dettagli errore API: Timeout, then Codice errore: E1. The error code is added
                // only when a message is present.
                string errorDetailMessage = "Impossibile inviare la risposta.";
                if (response?.message != null)
                {
                    errorDetailMessage += "\n\nDettagli errore API: " + response.message;
                    if (response?.errorcode != null)
                    {
                        errorDetailMessage += "\nCodice errore: " + response.errorcode;
                    }
                }
                else
                {
                    errorDetailMessage += "\n\nNessun dettaglio ricevuto dall'API.";
                }
                
                await _errorHandlingService.HandleErrorAsync(errorDetailMessage, "Errore invio risposta");
            }
        }
        catch (Exception ex)
        {
            await _errorHandlingService.HandleExceptionAsync(ex, "Si è verificato un errore durante l'invio della risposta.", "Errore");
        }
    }
    
    public ICommand ArchiveNotificationCommand { get; }
    public ICommand ReplyToNotificationCommand { get; }
    
    /// <summary>
    /// Work is queued with BeginInvokeOnMainThread, so the caller's UI update finishes without
    /// waiting for the device notifications to be posted. The website title is read when the
    /// summary is shown.
    /// </summary>
    private void ShowDeviceNotifications(List<Notification> newNotifications)
    {
        try
        {
            // La notifica del dispositivo viene sempre mostrata sul thread UI principale 
            MainThread.BeginInvokeOnMainThread(async () => 
            {
                try
                {
                    // More than three new items collapse into one summary, so 5 new items give Hai
                    // 5 nuove notifiche; one to three items are shown one by one.
                    if (newNotifications.Count > 3)
                    {
                        // Mostra una notifica che raggruppa tutte le notifiche se ci sono molte notifiche
                        await _localNotificationService.ShowSimpleNotification(
                            $"Hai {newNotifications.Count} nuove notifiche",
                            $"Da {_userDataService.GetWebsiteTitle()}");
                    }
                    else if (newNotifications.Count > 0)
                    {
                        // Mostra ogni notifica separatamente
                        foreach (var notification in newNotifications)
                        {
                            await _localNotificationService.ShowNotification(notification);
                        }
                    }
                }
                catch (Exception)
                {
                    // Silenzia gli errori delle notifiche e non impedisce al resto dell'app di funzionare
                    return;
                }
            });
        }
        catch (Exception)
        {
            // Assicura che anche eventuali errori nell'avvio dell'operazione siano silenziati
            return;
        }
    }
}
