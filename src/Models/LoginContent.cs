namespace DaltaNia.Models;

/// <summary>
/// The user's data from a successful login: id is the platform user id, uniqueid the phone user
/// id.
/// </summary>
public class LoginContent
{
    public string id { get; set; }
    public string uniqueid { get; set; }
    public string displayname { get; set; }
    public string websitetitle { get; set; }
    public string favicon { get; set; }
    public string language { get; set; }
}
