/*
 * Wraps one shared Serilog logger that is built when the type is first used; the four helpers
 * forward a message at verbose, information, warning or error level. Replacing Log changes where
 * all four write.
 */
using Serilog;
using Serilog.Events;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The library's logger; every level goes to standard error.
    /// </summary>
    public static class VRCLibLogger
    {
        public static ILogger Log = new LoggerConfiguration()
            .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose)
            .CreateLogger();

        public static void LogVerbose(string message) => Log.Verbose(message);

        public static void LogInfo(string message) => Log.Information(message);

        public static void LogWarning(string message) => Log.Warning(message);

        public static void LogError(string message) => Log.Error(message);
    }
}
