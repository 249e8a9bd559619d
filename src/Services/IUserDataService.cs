/*
 * Stores the user's id and login details and reads them back singly or as a whole. It also clears
 * them, tells whether a user is logged in, and formats dates.
 */
using DaltaNia.Models;

namespace DaltaNia.Services;

public interface IUserDataService
{
    string GetUserId();
    void SaveUserId(string userId);
    string GetDisplayName();
    string GetWebsiteTitle();
    string GetFaviconUrl();
    string GetUserLanguage();
    string FormatDateTimeWithItalianTimeZone(DateTime dateTime);
    void SaveUserInfo(LoginContent userInfo);
    void ClearUserData();
    bool IsUserLoggedIn();
    Task<LoginContent?> GetUserDataAsync();
}
