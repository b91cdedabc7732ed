/*
 * Chooses which playback output the app builds, a silent output driven only by the time provider
 * or a WASAPI output, and hands it back as a factory, so each invocation creates a new output. The
 * silent output needs two things: the variable named by FakeVariable must read "1" after trimming,
 * and a repository root must be known. If the variable is set but there is no root, a warning is
 * logged and the real output is used. IsFakeRequested checks the same two conditions without
 * logging.
 */
using torraVik.Core.Playback;
using torraVik.Windows.Audio;
using torraVik.Windows.Playback;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Где взять вывод воспроизведения: настоящий или имитированный.</summary>
public static class PlaybackOutputFactory
{
    /// <summary>Переменная среды для работы без звуковой карты (только в клоне).</summary>
    public const string FakeVariable = "TALVETEC_DEV_FAKE_PLAYBACK";

    /// <summary>Возвращает фабрику вывода по умолчанию или имитированного вывода в разработке.</summary>
    public static Func<IPlaybackOutput> Create(
        AppPaths paths,
        Func<string, string> getEnvironmentVariable,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
    {
        // The choice is made once, here, so the returned factory keeps it even if the environment
        // changes afterwards.
        if (UseFake(paths, getEnvironmentVariable, timeProvider, loggerFactory))
        {
            return () => new SilentPlaybackOutput(timeProvider);
        }

        return ()
            => new WasapiPlaybackOutput(timeProvider, loggerFactory.CreateLogger<WasapiPlaybackOutput>());
    }

    /// <summary>Вывод по выбранному устройству; переменная разработки сильнее выбора.</summary>
    public static Func<DeviceSelector, IPlaybackOutput> CreateForDevice(
        AppPaths paths,
        Func<string, string> getEnvironmentVariable,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
    {
        if (UseFake(paths, getEnvironmentVariable, timeProvider, loggerFactory))
        {
            // The device selector is discarded, so every device choice yields the same kind of
            // silent output.
            return _ => new SilentPlaybackOutput(timeProvider);
        }

        return selector
            => new WasapiPlaybackOutput(selector, timeProvider, loggerFactory.CreateLogger<WasapiPlaybackOutput>());
    }

    /// <summary>Включена ли имитация средствами сборки (для подписи в интерфейсе).</summary>
    public static bool IsFakeRequested(AppPaths paths, Func<string, string> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        // Short-circuits on a null root, so the variable reader is not called at all outside a
        // repository clone. A missing variable gives null and never equals "1".
        return paths.RepositoryRoot is not null
            && getEnvironmentVariable(FakeVariable)?.Trim() == "1";
    }

    private static bool UseFake(
        AppPaths paths,
        Func<string, string> getEnvironmentVariable,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
    {
        // Arguments are validated before the variable is read, so a null logger factory throws
        // even when the variable is unset.
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        // Trim lets " 1 " count, while "true" or "01" do not.
        if (getEnvironmentVariable(FakeVariable)?.Trim() != "1")
        {
            return false;
        }

        if (paths.RepositoryRoot is not null)
        {
            return true;
        }

        // Logged on every call, so one warning comes from Create and another from CreateForDevice.
        loggerFactory.CreateLogger(typeof(PlaybackOutputFactory).FullName!)
            .LogWarning("Переменная {Variable} игнорируется: приложение запущено не из клона репозитория", FakeVariable);
        return false;
    }
}
