/*
 * Acts on a notification by id, marks one seen, and opens the notifications page.
 */
namespace DaltaNia.Services;

public interface INotificationActionService
{
    Task HandleNotificationAction(string notificationId, string websiteId);
    Task MarkNotificationAsSeen(string notificationId);
    Task NavigateToNotificationsPage();
}
