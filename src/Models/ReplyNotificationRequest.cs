/*
 * Reply request body: user id, message id and reply text.
 */
namespace DaltaNia.Models;

public class ReplyNotificationRequest
{
    public string uniqueid { get; set; }
    public string notificationid { get; set; }
    public string text { get; set; }
}
