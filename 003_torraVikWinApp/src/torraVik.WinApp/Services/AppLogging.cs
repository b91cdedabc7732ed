using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;

namespace torraVik.WinApp.Services;

/// <summary>
/// The app shell's file logging. One sink, under <c>AppPaths.LogDirectory</c>, at Information
/// by default, raised through <see cref="LevelVariable"/>. Logs are local diagnostics only.
///
/// The min-level is sampled once at startup. To raise it for a failing run, set the
/// variable before launching.
/// </summary>
public static class AppLogging
{
    /// <summary>
    /// Accepts "debug" or "warning", ignoring case and surrounding whitespace. Any other value, or
    /// an unset variable, gives Information.
    /// </summary>
    public const string LevelVariable = "TORRAVIK_LOG_LEVEL";

    public const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    /// <summary>Files roll at 10 MB; 14 files are retained.</summary>
    public const long FileSizeLimitBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Counts files, not days. With size rolling, one busy day can use several of the 14.
    /// </summary>
    public const int RetainedFileCount = 14;

    /// <param name="filePrefix">
    /// Log-file name prefix; the sink appends a day stamp, so separate prefixes
    /// never append to the same file.
    /// </param>
    /// <remarks>
    /// Never throws for an unusable log directory: it degrades to a logger without sinks
    /// rather than taking the process down. The sink creates the directory on first write.
    /// </remarks>
    public static ILogger Create(
        AppPaths paths, string filePrefix, Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePrefix);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        // Read once, outside the try. Changing the variable later has no effect on this logger.
        var level = ParseLevel(getEnvironmentVariable(LevelVariable));

        try
        {
            // The Microsoft and System sources stay at Warning even when the level is Debug. The
            // sink inserts the day stamp between "-" and ".log", and rolls early at 10,485,760
            // bytes. Shared mode lets more than one process write to the same file. Exception
            // types not listed below still propagate.
            return new LoggerConfiguration()
                .MinimumLevel.Is(level)
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Warning)
                .WriteTo.File(
                    Path.Combine(paths.LogDirectory, filePrefix + "-.log"),
                    outputTemplate: OutputTemplate,
                    formatProvider: System.Globalization.CultureInfo.InvariantCulture,
                    fileSizeLimitBytes: FileSizeLimitBytes,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: RetainedFileCount,
                    encoding: new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
                .CreateLogger();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Logging must never crash the process it observes: LocalAppData pointed
            // at a read-only volume or an invalid path would otherwise kill the app
            // before its first window. Diagnostics simply stay off this session.
            return new LoggerConfiguration().CreateLogger();
        }
    }

    /// <remarks>
    /// Unrecognized values fall back to Information: a typo in a diagnostics switch
    /// must never turn logging off or stop the process.
    /// </remarks>
    internal static LogEventLevel ParseLevel(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "debug" => LogEventLevel.Debug,
        "warning" => LogEventLevel.Warning,
        _ => LogEventLevel.Information,
    };
}
