/*
 * Request body asking the service for the user's messages.
 */
namespace DaltaNia.Models;

public class CheckMessagesRequest
{
    public string uniqueid { get; set; }
}
