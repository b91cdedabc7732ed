using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;

namespace torraVik.WinApp.Services;

/// <summary>Отладка: замена микрофона и звука собрания WAV-файлами из переменных окружения.</summary>
/// <param name="MicrophoneWav">Файл вместо микрофона; null — микрофон не подменяется.</param>
/// <param name="LoopbackWav">Файл вместо звука собрания; null — звук собрания не подменяется.</param>
public sealed record FakeAudioSetup(string? MicrophoneWav, string? LoopbackWav)
{
    public const string MicrophoneVariable = "TALVETEC_DEV_FAKE_AUDIO_MIC";
    public const string LoopbackVariable = "TALVETEC_DEV_FAKE_AUDIO_LOOPBACK";

    /// <summary>
    /// Разбор переменных. Нормализованный путь нужен журналу: там должно быть видно, какой файл воспроизводился.
    /// Вне клона репозитория переменные игнорируются с предупреждением в журнале.
    /// </summary>
    public static FakeAudioSetup? Resolve(AppPaths paths, Func<string, string?> getEnvironmentVariable, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        ArgumentNullException.ThrowIfNull(logger);

        var microphone = Normalize(getEnvironmentVariable(MicrophoneVariable));
        var loopback = Normalize(getEnvironmentVariable(LoopbackVariable));
        // With neither variable set this returns null without logging; the warning below appears
        // only when a substitution was actually requested.
        if (microphone is null && loopback is null)
        {
            return null;
        }

        // The repository check comes after reading the variables, so a build run outside a clone
        // logs that they were ignored instead of dropping them silently.
        if (paths.RepositoryRoot is null)
        {
            logger.LogWarning(
                "Переменные {Microphone} и {Loopback} игнорируются: приложение запущено не из клона репозитория",
                MicrophoneVariable, LoopbackVariable);
            return null;
        }

        return new FakeAudioSetup(microphone, loopback);
    }

    /// <summary>Понятное пользователю описание каждого подменённого канала.</summary>
    public IReadOnlyDictionary<AudioChannelKind, string> Describe()
    {
        var descriptions = new Dictionary<AudioChannelKind, string>();
        if (MicrophoneWav is not null)
        {
            descriptions[AudioChannelKind.Microphone] = Description(MicrophoneWav);
        }

        if (LoopbackWav is not null)
        {
            descriptions[AudioChannelKind.Loopback] = Description(LoopbackWav);
        }

        return descriptions;
    }

    /// <summary>Источники, воспроизводящие файлы в реальном времени, для каждого подменённого канала.</summary>
    public IReadOnlyList<IAudioSource> CreateSources(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);

        var options = new WaveFileSourceOptions { RealTime = true };
        var sources = new List<IAudioSource>();
        if (MicrophoneWav is not null)
        {
            sources.Add(new WaveFileSource(MicrophoneWav, AudioChannelKind.Microphone, options, timeProvider));
        }

        if (LoopbackWav is not null)
        {
            sources.Add(new WaveFileSource(LoopbackWav, AudioChannelKind.Loopback, options, timeProvider));
        }

        return sources;
    }

    /// <summary>
    /// Only the file name is shown to the user; the full normalized path stays in the record for
    /// the log.
    /// </summary>
    private static string Description(string path) => "тестовый файл: " + Path.GetFileName(path);

    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            // Trimming first keeps surrounding whitespace out of the file name; a relative path
            // resolves against the current directory.
            return Path.GetFullPath(value.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unresolvable path is still kept as the trimmed text, so the request is not
            // silently dropped.
            return value.Trim();
        }
    }
}
