/*
 * Starts, stops and reports on the app's background message checking.
 */
namespace DaltaNia.Services;

public interface IBackgroundService
{
    Task StartBackgroundService();
    Task StopBackgroundService();
    bool IsBackgroundServiceRunning();
}
