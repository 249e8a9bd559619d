/*
 * Request body for archiving: the user id and the message id.
 */
namespace DaltaNia.Models;

public class ArchiveNotificationRequest
{
    public string uniqueid { get; set; }
    public string notificationid { get; set; }
}
