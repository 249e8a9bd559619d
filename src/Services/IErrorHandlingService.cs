/*
 * Reports failures from an exception or from error text; logPrefix defaults to "Error".
 */
namespace DaltaNia.Services;

public interface IErrorHandlingService
{
    Task HandleExceptionAsync(Exception ex, string userMessage = null, string logPrefix = "Error");
    Task ShowErrorMessageAsync(string errorMessage, string logPrefix = "Error");
    Task HandleErrorAsync(string errorMessage, string logPrefix = "Error");
}
