/*
 * Login request body carrying the Notifier ID the user typed.
 */
namespace DaltaNia.Models;

public class LoginRequest
{
    public string notifierid { get; set; }
}
