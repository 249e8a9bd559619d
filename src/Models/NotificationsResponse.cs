/*
 * Messages answer: the shared response fields plus the message list.
 */
using DaltaNia.Services;

namespace DaltaNia.Models;

public class NotificationsResponse : BaseResponse
{
    public List<Notification> content { get; set; }
}
