/*
 * Records named events with optional string parameters, and screen views by name.
 */
namespace Lanvavia.App.Services;

public interface IAnalyticsService
{
    void LogEvent(string eventId, IDictionary<string, string>? parameters = null);
    void LogScreen(string screenName);
}
