/*
 * Anonymous usage statistics: one event per command, with a client id derived from the base folder.
 * Nothing is sent when disableStats is set. Events go through StatisticsSender, the stand-in for the
 * statistics service (stubs/StatisticsSender).
 */
using System.Security.Cryptography;
using System.Text;
using SpecSync.Utils;

namespace SpecSync.Telemetry
{
    public class TelemetryEvent
    {
        public string ClientId { get; set; } = "";
        public string Command { get; set; } = "";
        public string Result { get; set; } = "";
        public string ProductVersion { get; set; } = "";
    }

    public class ClientIdProvider
    {
        private string? _baseFolder;

        public void SetBaseFolder(string? baseFolder)
        {
            _baseFolder = baseFolder;
        }

        /// <summary>
        /// A hash of the machine name and base folder, so that no path leaves the machine.
        /// </summary>
        public string GetClientId() =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + _baseFolder)))[..16];
    }

    public class TelemetryService
    {
        public static TelemetryService Instance { get; } = new();
        public static ClientIdProvider ClientIdProvider { get; } = new();

        private readonly List<Task> _pending = new();

        public void TrackCommand(string command, CommandResult result, bool disableStats)
        {
            if (disableStats)
                return;
            var telemetryEvent = new TelemetryEvent
            {
                ClientId = ClientIdProvider.GetClientId(),
                Command = command,
                Result = result.ToString(),
                ProductVersion = AppEnvironment.ProductVersion
            };
            lock (_pending)
                _pending.Add(StatisticsSender.SendAsync(telemetryEvent));
        }

        /// <summary>
        /// Waits for the events still being sent, at most a few seconds.
        /// </summary>
        public async Task WaitToFinish()
        {
            Task[] pending;
            lock (_pending)
            {
                pending = _pending.ToArray();
                _pending.Clear();
            }
            await Task.WhenAny(Task.WhenAll(pending), Task.Delay(TimeSpan.FromSeconds(5)));
        }
    }
}
