/*
 * Shows a short message, either awaited with an optional duration or without waiting.
 */
namespace DaltaNia.Services;

public interface IToastService
{
    Task ShowToastAsync(string message, TimeSpan? duration = null);
    void ShowToast(string message);
}
