/*
 * STAND-IN for the maker's statistics service, which cannot be had here: it receives the
 * telemetry events and sends nothing anywhere.
 */
namespace SpecSync.Telemetry
{
    public static class StatisticsSender
    {
        public static Task SendAsync(TelemetryEvent telemetryEvent) => Task.CompletedTask;
    }
}
