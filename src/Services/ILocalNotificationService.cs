/*
 * Raises device notifications for a message or for plain title and text, and clears them.
 */
using DaltaNia.Models;

namespace DaltaNia.Services;

public interface ILocalNotificationService
{
    Task ShowNotification(Notification notification);
    Task ShowSimpleNotification(string title, string message);
    void InitializeNotificationHandlers();
    void ClearAllNotifications();
}
