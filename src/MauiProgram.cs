/*
 * Builds the app's service container and returns the built MauiApp. It registers App and sets up
 * the local-notification plugin with one Android channel. It also adds every service, view model
 * and page as a singleton.
 */
using DaltaNia.Services;
using DaltaNia.ViewModels;
using DaltaNia.Views;
using Plugin.LocalNotification;
using Plugin.LocalNotification.AndroidOption;

namespace DaltaNia;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseLocalNotification(config =>
            {
                // BackgroundNotificationService builds its ongoing notification on this same
                // channel id, so the two ids must stay in step.
                config.AddAndroid(android =>
                {
                    // Canale usato da LocalNotificationService
                    android.AddChannel(new NotificationChannelRequest
                    {
                        Id = "solbevex_notifications",
                        Name = "Notifiche",
                        Description = "Messaggi ricevuti dal sito",
                        Importance = AndroidImportance.High
                    });
                });
            });

        // Servizi
        builder.Services.AddSingleton<IErrorHandlingService, ErrorHandlingService>();
        builder.Services.AddSingleton<IRestService, RestService>();
        builder.Services.AddSingleton<IUserDataService, UserDataService>();
        builder.Services.AddSingleton<IApiService, ApiService>();
        builder.Services.AddSingleton<IToastService, ToastService>();
        builder.Services.AddSingleton<INotificationActionService, NotificationActionService>();
        builder.Services.AddSingleton<ILocalNotificationService, LocalNotificationService>();
        builder.Services.AddSingleton<IBackgroundService, BackgroundService>();

        // View model e pagine
        builder.Services.AddSingleton<LoginViewModel>();
        // Because it is a singleton, the NotificationsViewModel that BackgroundNotificationService
        // resolves from the container is this one shared instance, not a fresh copy.
        builder.Services.AddSingleton<NotificationsViewModel>();
        builder.Services.AddSingleton<LoginPage>();
        builder.Services.AddSingleton<NotificationsPage>();

        return builder.Build();
    }
}
