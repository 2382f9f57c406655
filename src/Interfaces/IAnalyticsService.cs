/*
 * Declares one call that logs a named event with a country and a screen.
 */
namespace Telnevex.Interfaces
{
    public interface IAnalyticsService
    {
        void LogEvent(string eventName, string country, string screen);
    }
}
