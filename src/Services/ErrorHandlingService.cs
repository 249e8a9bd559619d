/*
 * Shows errors to the user as a modal alert titled Errore with an OK button on the current main
 * page. When no main page exists yet, the calls complete without showing anything.
 * HandleErrorAsync simply forwards to ShowErrorMessageAsync.
 */
using System;
using System.Threading.Tasks;

namespace DaltaNia.Services
{
    public class ErrorHandlingService : IErrorHandlingService
    {
        /// <summary>
        /// The dialog shows userMessage if it is given, otherwise the exception message. logPrefix
        /// and the inner exception do not reach the user.
        /// </summary>
        public async Task HandleExceptionAsync(Exception ex, string userMessage = null, string logPrefix = "Error")
        {
            string shortMessage = null;
            
            if (!string.IsNullOrEmpty(userMessage))
            {
                shortMessage = userMessage;
            }
            else
            {
                // Without a custom message the raw exception text is shown after the fixed Italian
                // prefix, so an exception whose Message is Timeout yields Si è verificato un
                // errore: Timeout.
                shortMessage = $"Si è verificato un errore: {ex.Message}";
            }
            
            // Mostra l'errore all'utente
            if (Application.Current?.MainPage != null)
            {
                await Application.Current.MainPage.DisplayAlert("Errore", shortMessage, "OK");
            }
        }
        
        public async Task ShowErrorMessageAsync(string errorMessage, string logPrefix = "Error")
        {
            if (Application.Current?.MainPage != null)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Errore", 
                    errorMessage, 
                    "OK");
            }
        }
        
        public async Task HandleErrorAsync(string errorMessage, string logPrefix = "Error")
        {
            await ShowErrorMessageAsync(errorMessage, logPrefix);
        }
    }
}
