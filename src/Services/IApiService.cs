/*
 * Calls to the alerts web service, each returning the parsed answer. Archiving and replying come
 * in two forms: either separate ids and text, or a ready request body.
 */
using DaltaNia.Models;

namespace DaltaNia.Services;

public interface IApiService
{
    Task<LoginResponse> LoginAsync(LoginRequest request);
    Task<NotificationsResponse> CheckNotificationsAsync(CheckMessagesRequest request);
    Task<BaseResponse> ArchiveNotificationAsync(string notificationId, string userId);
    Task<BaseResponse> ArchiveNotificationAsync(ArchiveNotificationRequest request);
    Task<BaseResponse> ReplyToNotificationAsync(string notificationId, string userId, string replyText);
    Task<BaseResponse> ReplyToNotificationAsync(ReplyNotificationRequest request);
    Task<BaseResponse> MarkNotificationAsReadAsync(string notificationId);
}
