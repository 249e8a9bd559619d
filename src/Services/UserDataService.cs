using DaltaNia.Models;
using Microsoft.Maui.Storage;

namespace DaltaNia.Services;

/// <summary>
/// Keeps the logged-in user's profile in Preferences; every getter returns an empty string instead
/// of throwing.
/// </summary>
public class UserDataService : IUserDataService
{
    private const string USER_ID_KEY = "user_id";
    private const string USER_DISPLAY_NAME_KEY = "user_display_name";
    private const string WEBSITE_TITLE_KEY = "website_title";
    private const string FAVICON_URL_KEY = "favicon_url";
    private const string USER_LANGUAGE_KEY = "user_language";
    /// <summary>
    /// Separate from USER_ID_KEY: this is the platform id used for server calls, and the other is
    /// the phone user id that decides whether the user is logged in.
    /// </summary>
    private const string PLATFORM_USER_ID_KEY = "platform_user_id";
    // Informazioni sul fuso orario
    private readonly TimeSpan ITALIAN_TIMEZONE_OFFSET_STANDARD = TimeSpan.FromHours(1); // GMT+1 (ora solare)
    private readonly TimeSpan ITALIAN_TIMEZONE_OFFSET_DST = TimeSpan.FromHours(2); // GMT+2 (ora legale)

    /// <summary>
    /// Ottiene l'ID utente del telefono
    /// </summary>
    public string GetUserId()
    {
        try
        {
            // Se non esiste ancora, non viene restituito alcun ID anonimo; 
            // l'ID sarà impostato al login
            if (Preferences.ContainsKey(USER_ID_KEY))
            {
                // Login is decided by this key being present and non-empty; nothing writes an
                // anonymous fallback.
                return Preferences.Get(USER_ID_KEY, string.Empty);
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error retrieving user ID: {ex.Message}");
            return string.Empty;
        }
    }
    
    /// <summary>
    /// Salva l'ID utente dopo il login
    /// </summary>
    public void SaveUserId(string userId)
    {
        try
        {
            Preferences.Set(USER_ID_KEY, userId);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error saving user ID: {ex.Message}");
        }
    }

    /// <summary>
    /// Ottiene il nome utente salvato
    /// </summary>
    public string GetDisplayName()
    {
        try
        {
            return Preferences.Get(USER_DISPLAY_NAME_KEY, string.Empty);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error retrieving display name: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Ottiene il titolo del sito web
    /// </summary>
    public string GetWebsiteTitle()
    {
        try
        {
            return Preferences.Get(WEBSITE_TITLE_KEY, string.Empty);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error retrieving website title: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Ottiene l'URL di favicon salvato
    /// </summary>
    public string GetFaviconUrl()
    {
        try
        {
            return Preferences.Get(FAVICON_URL_KEY, string.Empty);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error retrieving favicon URL: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Ottiene la lingua preferita dell'utente salvata
    /// </summary>
    public string GetUserLanguage()
    {
        try
        {
            // Valore di default: "it" (italiano)
            return Preferences.Get(USER_LANGUAGE_KEY, "it").ToLower();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error retrieving user language: {ex.Message}");
            return "it"; // Default italiano
        }
    }
    
    /// <summary>
    /// Formatta una data con il fuso orario italiano
    /// </summary>
    /// <param name="dateTime">La data da formattare</param>
    /// <returns>La data formattata con il fuso orario italiano</returns>
    public string FormatDateTimeWithItalianTimeZone(DateTime dateTime)
    {
        try
        {
            // Controlla se siamo in ora legale (semplificazione)
            // Ora legale: ultima domenica di marzo - ultima domenica di ottobre
            DateTime utcDateTime = dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime();
            // The DST check compares the UTC time against the UTC switch times.
            bool isDST = IsDaylightSavingTime(utcDateTime);
            TimeSpan offset = isDST ? ITALIAN_TIMEZONE_OFFSET_DST : ITALIAN_TIMEZONE_OFFSET_STANDARD;
            
            // Converti l'orario UTC in orario italiano
            // Adds a fixed offset to UTC: 2024-07-01 10:00 UTC with DST gives 12:00; 2024-01-15
            // 10:00 UTC gives 11:00.
            DateTime italianTime = utcDateTime.Add(offset);
            
            // Formatta con lo standard italiano
            return italianTime.ToString("dd/MM/yyyy HH:mm:ss");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error formatting date with Italian timezone: {ex.Message}");
            // On error the unconverted time is returned in the same format, so callers cannot tell
            // the two apart.
            return dateTime.ToString("dd/MM/yyyy HH:mm:ss");
        }
    }
    
    /// <summary>
    /// Determina se una data cade durante l'ora legale italiana
    /// </summary>
    private bool IsDaylightSavingTime(DateTime dateTime)
    {
        // L'ora legale italiana è in vigore dall'ultima domenica di marzo
        // fino all'ultima domenica di ottobre
        int year = dateTime.Year;
        
        // Trova l'ultima domenica di marzo
        DateTime marchLastSunday = new DateTime(year, 3, 31);
        // Walks back from the 31st: 2024-03-31 is already a Sunday; for 2025 it steps back to 30
        // March.
        while (marchLastSunday.DayOfWeek != DayOfWeek.Sunday)
        {
            marchLastSunday = marchLastSunday.AddDays(-1);
        }
        
        // Trova l'ultima domenica di ottobre
        DateTime octoberLastSunday = new DateTime(year, 10, 31);
        while (octoberLastSunday.DayOfWeek != DayOfWeek.Sunday)
        {
            octoberLastSunday = octoberLastSunday.AddDays(-1);
        }
        
        // Determina se la data è nell'intervallo di ora legale
        // L'ora legale inizia alle 2:00 dell'ultima domenica di marzo
        // e termina alle 3:00 dell'ultima domenica di ottobre
        DateTime dstStart = new DateTime(marchLastSunday.Year, marchLastSunday.Month, marchLastSunday.Day, 1, 0, 0, DateTimeKind.Utc);
        // Italian 2:00 in March and 3:00 in October are both 01:00 UTC, the time the input is
        // compared in.
        DateTime dstEnd = new DateTime(octoberLastSunday.Year, octoberLastSunday.Month, octoberLastSunday.Day, 1, 0, 0, DateTimeKind.Utc);
        
        // The end is exclusive, so exactly 01:00 UTC on the October Sunday counts as standard time.
        return dateTime >= dstStart && dateTime < dstEnd;
    }

    /// <summary>
    /// Salva le informazioni dell'utente
    /// </summary>
    public void SaveUserInfo(LoginContent userInfo)
    {
        try
        {
            if (userInfo == null)
                return;
                
            // Empty fields do not overwrite saved values, so a partial login response keeps older
            // data; the user id is saved separately by SaveUserId.
            if (!string.IsNullOrEmpty(userInfo.displayname))
                Preferences.Set(USER_DISPLAY_NAME_KEY, userInfo.displayname);
                
            if (!string.IsNullOrEmpty(userInfo.websitetitle))
                Preferences.Set(WEBSITE_TITLE_KEY, userInfo.websitetitle);
                
            if (!string.IsNullOrEmpty(userInfo.favicon))
                Preferences.Set(FAVICON_URL_KEY, userInfo.favicon);
            
            // Salva la lingua se disponibile
            if (!string.IsNullOrEmpty(userInfo.language))
                Preferences.Set(USER_LANGUAGE_KEY, userInfo.language);
                
            // Salva l'ID della piattaforma per i controlli di sicurezza
            if (!string.IsNullOrEmpty(userInfo.id))
                Preferences.Set(PLATFORM_USER_ID_KEY, userInfo.id);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error saving user info: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancella tutti i dati utente (logout)
    /// </summary>
    public void ClearUserData()
    {
        try
        {
            // Rimuovi tutti i dati utente
            string[] keysToRemove = new[] { 
                USER_ID_KEY, 
                USER_DISPLAY_NAME_KEY, 
                WEBSITE_TITLE_KEY, 
                FAVICON_URL_KEY,
                USER_LANGUAGE_KEY,
                PLATFORM_USER_ID_KEY
            };
            
            // Removes only the listed keys, so other preferences survive logout.
            foreach (var key in keysToRemove)
            {
                if (Preferences.ContainsKey(key))
                {
                    Preferences.Remove(key);
                }
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error clearing user data: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Verifica se l'utente è loggato
    /// </summary>
    /// <returns>True se l'utente è loggato</returns>
    public bool IsUserLoggedIn()
    {
        // Verifica se abbiamo un utente salvato
        string userId = GetUserId();
        // Only the phone user id counts; a saved platform id alone does not count as logged in.
        return !string.IsNullOrEmpty(userId);
    }
    
    /// <summary>
    /// Ottiene i dati dell'utente dalle Preferences
    /// </summary>
    /// <returns>Oggetto LoginContent con i dati dell'utente o null</returns>
    public async Task<LoginContent?> GetUserDataAsync()
    {
        // Always builds an object, even with nothing saved; null comes back only when reading
        // threw, so callers must check the fields for emptiness.
        try
        {
            // Prova a recuperare i dati dall'utente nelle Preferences
            var userData = new LoginContent
            {
                uniqueid = GetUserId(),
                displayname = GetDisplayName(),
                websitetitle = GetWebsiteTitle(),
                favicon = GetFaviconUrl(),
                language = GetUserLanguage(),
                id = Preferences.Get(PLATFORM_USER_ID_KEY, string.Empty)
            };
            
            return userData;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error retrieving user data: {ex.Message}");
            return null;
        }
    }
}
