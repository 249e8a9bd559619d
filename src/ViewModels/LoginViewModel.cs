/*
 * Runs login through one command: an input check, IApiService.LoginAsync, and then, on success,
 * saving the user, asking for notification permission and navigating. Every failure becomes text
 * in ErrorMessage.
 */
using System.Windows.Input;
using DaltaNia.Models;
using DaltaNia.Services;

namespace DaltaNia.ViewModels;

/// <summary>
/// View model of the login page: sends the Notifier ID to the service and, on success, saves the
/// user's data and opens the notifications page.
/// </summary>
public class LoginViewModel : BaseViewModel
{
    private readonly IApiService _apiService;
    private readonly IUserDataService _userDataService;
    private string _notifierId;
    private string _errorMessage;

    public string NotifierId
    {
        get => _notifierId;
        set => SetProperty(ref _notifierId, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public ICommand LoginCommand { get; }

    public LoginViewModel(IApiService apiService, IUserDataService userDataService)
    {
        Title = "Login";
        _apiService = apiService;
        _userDataService = userDataService;

        // LoginAsync catches exceptions from the service call and navigation itself, so they don't
        // reach the command's caller.
        LoginCommand = new Command(async () => await LoginAsync());
    }

    private async Task LoginAsync()
    {
        // A repeated tap while a login is running is ignored.
        if (IsBusy) return;

        if (string.IsNullOrWhiteSpace(NotifierId))
        {
            ErrorMessage = "Inserisci il tuo Notifier ID";
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = string.Empty;

            var response = await _apiService.LoginAsync(new LoginRequest { notifierid = NotifierId });

            // A null answer, success false or missing content all count as failure.
            if (response != null && response.success && response.content != null)
            {
                _userDataService.SaveUserId(response.content.uniqueid);
                _userDataService.SaveUserInfo(response.content);

                await NotificationPermissionService.CheckAndRequestNotificationPermission();

                // The "//" route is absolute, so Shell replaces its current location instead of
                // pushing a page on top of the login page.
                await Shell.Current.GoToAsync("//NotificationsPage");
            }
            else
            {
                // With a null answer, or one without a message, the fixed text is shown.
                ErrorMessage = response?.message ?? "Login non riuscito";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Login non riuscito: {ex.Message}";
        }
        finally
        {
            // This runs on every path, so the command works again after a failure.
            IsBusy = false;
        }
    }
}
