using DaltaNia.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace DaltaNia.Services;

/// <summary>
/// Servizio centralizzato per gestire l'interazione con le notifiche
/// Da registrare nel container DI oppure istanziare manualmente
/// </summary>
public class NotificationActionService : INotificationActionService
{
    private readonly IApiService _apiService;
    private readonly IUserDataService _userDataService;
    private readonly IErrorHandlingService _errorHandlingService;

    public NotificationActionService(
        IApiService apiService,
        IUserDataService userDataService,
        IErrorHandlingService errorHandlingService)
    {
        _apiService = apiService;
        _userDataService = userDataService;
        _errorHandlingService = errorHandlingService;
    }

    /// <summary>
    /// Gestisce l'azione quando l'utente clicca su una notifica
    /// </summary>
    /// <param name="notificationId">ID della notifica</param>
    /// <param name="websiteId">ID del sito web</param>
    public async Task HandleNotificationAction(string notificationId, string websiteId)
    {
        // Missing ids skip the server call but still navigate, so a tap always lands somewhere.
        if (string.IsNullOrEmpty(notificationId) || string.IsNullOrEmpty(websiteId))
        {
            await NavigateToNotificationsPage();
            return;
        }

        try
        {
            // Marca la notifica come vista direttamente con l'ID
            await MarkNotificationAsSeen(notificationId);
            
            // Naviga alla pagina delle notifiche
            await NavigateToNotificationsPage();
        }
        catch (Exception ex)
        {
            await _errorHandlingService.HandleExceptionAsync(ex, "Errore nell'elaborazione della notifica", "Error");
            
            // Prova lo stesso a navigare alla pagina delle notifiche
            await NavigateToNotificationsPage();
        }
    }

    /// <summary>
    /// Marca una notifica come letta/vista
    /// </summary>
    /// <param name="notificationId">ID della notifica</param>
    public async Task MarkNotificationAsSeen(string notificationId)
    {
        try
        {
            var userData = await _userDataService.GetUserDataAsync();
            // Without a platform user id, which is saved at login, archiving is skipped silently.
            if (userData == null || string.IsNullOrEmpty(userData.id))
            {
                return;
            }

            // Chiama l'API per archiviare la notifica
            await _apiService.ArchiveNotificationAsync(notificationId, userData.id);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Naviga alla pagina delle notifiche
    /// </summary>
    public async Task NavigateToNotificationsPage()
    {
        try
        {
            // Login is decided by the stored user id alone, so the user is sent to the login page
            // when none is saved.
            if (_userDataService.IsUserLoggedIn())
            {
                await Shell.Current.GoToAsync("//NotificationsPage");
            }
            else
            {
                await Shell.Current.GoToAsync("//LoginPage");
            }
        }
        catch (Exception)
        {
        }
    }

}
