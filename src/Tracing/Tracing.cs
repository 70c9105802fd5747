/*
 * Output of the tool: levels, highlights, warning codes, the listener that writes to the console,
 * and the tracer that filters by output level and diagnostic category, counts warnings and errors
 * and copies every line into the log file when one is configured.
 */
using System.Diagnostics;
using SpecSync.Configuration;
using SpecSync.Synchronization;
using SpecSync.Utils;

namespace SpecSync.Tracing
{
    /// <summary>
    /// The order matters: Log and LogVerbose compare with &gt;=, so Verbose also shows every Normal
    /// line and Quiet shows neither; warnings, errors and enabled diagnostics ignore the level.
    /// </summary>
    public enum OutputLevel
    {
        Quiet,
        Normal,
        Verbose
    }

    /// <summary>
    /// ConsoleTraceListener.GetColor maps these to console colours; Normal keeps whatever colour
    /// the console already has.
    /// </summary>
    public enum TraceHighlight
    {
        Normal,
        Information,
        Attention,
        Valid,
        Failure
    }

    public enum WarningCode
    {
        ConfigurationWarning,
        SignatureCheckFailed,
        SynchronizationWarning
    }

    public interface ITraceListener
    {
        void WriteLine(string message, TraceHighlight highlight);
    }

    /// <summary>
    /// Writes to the given writer, or to the console (in colour) when none is given.
    /// </summary>
    public class ConsoleTraceListener : ITraceListener
    {
        /// <summary>
        /// Null selects the coloured process console; a writer gets the plain text with the
        /// highlight dropped.
        /// </summary>
        private readonly TextWriter? _output;

        public ConsoleTraceListener(TextWriter? output)
        {
            _output = output;
        }

        public void WriteLine(string message, TraceHighlight highlight)
        {
            if (_output != null)
            {
                _output.WriteLine(message);
                return;
            }
            using (new ConsoleColorizer(GetColor(highlight)))
                Console.WriteLine(message);
        }

        /// <summary>
        /// For Normal the current foreground colour is returned, so the ConsoleColorizer in
        /// WriteLine sets and restores the same colour and the line looks unchanged.
        /// </summary>
        public static ConsoleColor GetColor(TraceHighlight highlight) => highlight switch
        {
            TraceHighlight.Information => ConsoleColor.Cyan,
            TraceHighlight.Attention => ConsoleColor.Yellow,
            TraceHighlight.Valid => ConsoleColor.Green,
            TraceHighlight.Failure => ConsoleColor.Red,
            _ => Console.ForegroundColor
        };
    }

    /// <summary>
    /// Measures the time since the run started, for the 'Timing' diagnostic category.
    /// </summary>
    public class TaskTimer
    {
        /// <summary>
        /// Started when the timer is built, so Elapsed counts from that moment; each
        /// SimpleSpecSyncLogger builds its own timer, so its Timing figures start at its own
        /// construction.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public TimeSpan Elapsed => _stopwatch.Elapsed;
    }

    public interface ISpecSyncTracer
    {
        int WarningCount { get; }
        int ErrorCount { get; }
        bool IsDiagCategoryEnabled(string category);
        void Log(string message, TraceHighlight highlight = TraceHighlight.Normal);
        void LogVerbose(string message);
        void LogDiag(string category, string message);
        void TraceWarning(WarningCode code, string message);
        void TraceError(string message);
    }

    public class SpecSyncTracer : ISpecSyncTracer
    {
        private readonly ISyncSettings _syncSettings;
        private readonly TaskTimer _taskTimer;
        private readonly ITraceListener _listener;
        private readonly SpecSync.IO.IFileSystem _fileSystem;

        public SpecSyncTracer(ISyncSettings syncSettings, TaskTimer taskTimer, ITraceListener listener, SpecSync.IO.IFileSystem? fileSystem = null)
        {
            _syncSettings = syncSettings;
            _taskTimer = taskTimer;
            _listener = listener;
            _fileSystem = fileSystem ?? SpecSync.IO.FileSystem.Instance;
        }

        /// <summary>
        /// Read through the settings on every call, so each call uses the output level, diagnostic
        /// categories and log file in force at that moment, not those at construction.
        /// </summary>
        private ToolSettingsConfiguration ToolSettings => _syncSettings.Configuration.ToolSettings;

        public int WarningCount { get; private set; }
        public int ErrorCount { get; private set; }

        /// <summary>
        /// Case-insensitive match against the configured list; a null list means no category is
        /// enabled.
        /// </summary>
        public bool IsDiagCategoryEnabled(string category) =>
            ToolSettings.DiagCategories?.Any(c => c.Equals(category, StringComparison.OrdinalIgnoreCase)) ?? false;

        public void Log(string message, TraceHighlight highlight = TraceHighlight.Normal)
        {
            if (ToolSettings.OutputLevel >= OutputLevel.Normal)
                WriteLine(message, highlight);
        }

        public void LogVerbose(string message)
        {
            if (ToolSettings.OutputLevel >= OutputLevel.Verbose)
                WriteLine(message, TraceHighlight.Normal);
        }

        public void LogDiag(string category, string message)
        {
            // Only enabled categories are written; the Timing category adds the elapsed
            // milliseconds rounded to a whole number, e.g. 1234.6 ms gives '[Timing] 1235ms:
            // message'.
            if (IsDiagCategoryEnabled(category))
                WriteLine($"[{category}] {(category.Equals("Timing", StringComparison.OrdinalIgnoreCase) ? $"{_taskTimer.Elapsed.TotalMilliseconds:0}ms: " : "")}{message}", TraceHighlight.Normal);
        }

        /// <summary>
        /// Warnings are shown at every output level.
        /// </summary>
        public void TraceWarning(WarningCode code, string message)
        {
            // The count rises even in Quiet mode, since the line is written without checking the
            // output level.
            WarningCount++;
            WriteLine($"WARNING: {message}", TraceHighlight.Attention);
        }

        public void TraceError(string message)
        {
            ErrorCount++;
            WriteLine($"ERROR: {message}", TraceHighlight.Failure);
        }

        /// <summary>
        /// Every line passes through here. Lines dropped by the level or category filters never
        /// arrive, so they are also missing from the log file. The file gets each line without its
        /// highlight, appended one call at a time.
        /// </summary>
        private void WriteLine(string message, TraceHighlight highlight)
        {
            _listener.WriteLine(message, highlight);
            if (ToolSettings.LogFile != null)
                _fileSystem.File.AppendAllText(ToolSettings.LogFile, message + Environment.NewLine);
        }
    }

    /// <summary>
    /// A tracer for the time before the engine starts, built from the configuration alone.
    /// </summary>
    public class SimpleSpecSyncLogger : SpecSyncTracer
    {
        /// <summary>
        /// The null writer makes the listener write to the console in colour; the settings wrap the
        /// given configuration, so the filters follow it.
        /// </summary>
        public SimpleSpecSyncLogger(SpecSync.IO.IFileSystem fileSystem, SpecSyncConfiguration configuration)
            : base(new SyncSettings { Configuration = configuration, Product = configuration.Product }, new TaskTimer(), new ConsoleTraceListener(null), fileSystem)
        {
        }
    }
}
