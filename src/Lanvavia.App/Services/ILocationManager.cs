/*
 * Starts and stops location tracking and reports whether tracking is running.
 */
namespace Lanvavia.App.Services;

public interface ILocationManager
{
    bool IsTracking { get; }
    void StartTracking();
    void StopTracking();
}
