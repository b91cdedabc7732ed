/*
 * Builds and parses the command line that starts the diarization worker, so the launching side and
 * the worker side read the same option names. ToArguments turns a request into a list that opens
 * with the mode switch and the three required options. Optional options are added only when they
 * differ from their defaults. IsWorkerMode checks just the first argument. Parse works in reverse:
 * it collects name–value pairs, rejects anything unknown, repeated or missing a value, then
 * converts and checks each value before building the request.
 */
using System.Globalization;
using torraVik.Core.Recording;
using torraVik.Core.Storage;

namespace torraVik.Core.Diarization.Worker;

/// <summary>
/// Чем ядро запускает исполнитель — готовый запрос, который сразу можно передать
/// параметрам исполняемого файла. Запуск и сам исполнитель собраны из одного
/// описания: так они не могут разойтись.
/// </summary>
/// <param name="StoreRoot">Корень хранилища сеансов.</param>
/// <param name="SessionId">Сеанс, который размечается.</param>
/// <param name="ModelsRoot">Где лежат модели.</param>
/// <param name="Threads">Сколько потоков, или <see langword="null"/> — по умолчанию.</param>
/// <param name="Threshold">Строгость выделения голосов.</param>
/// <param name="Speakers">Число дикторов или <see langword="null"/> — определит алгоритм.</param>
/// <param name="SpeakerNames">
/// Что делать с именами: сохранить или сбросить (<c>--speaker-names reset</c>).
/// </param>
/// <param name="ScanOverlaps">
/// Только досканировать перекрытия уже выполненного прогона (<c>--scan-overlaps</c>);
/// параметры разметки вместе с ним не задаются. По умолчанию выключено.
/// </param>
/// <param name="Channel">Какой канал размечать: удалённая сторона, свой микрофон или оба.</param>
public sealed record DiarizationWorkerRequest(
    string StoreRoot,
    long SessionId,
    string ModelsRoot,
    int? Threads = null,
    float? Threshold = null,
    int? Speakers = null,
    SpeakerNamePolicy SpeakerNames = SpeakerNamePolicy.Keep,
    bool ScanOverlaps = false,
    DiarizationChannelTarget Channel = DiarizationChannelTarget.Loopback)
{
    /// <summary>Первый аргумент, по которому исполняемый файл понимает, что это исполнитель.</summary>
    public const string ModeSwitch = "--diarize-worker";

    /// <summary>
    /// Option names shared by ToArguments and Parse; a name missing from KnownOptions is refused by
    /// Parse even if ToArguments writes it.
    /// </summary>
    private const string StoreOption = "--store";
    private const string SessionOption = "--session";
    private const string ModelsOption = "--models";
    private const string ThreadsOption = "--threads";
    private const string ThresholdOption = "--threshold";
    private const string SpeakersOption = "--speakers";
    private const string SpeakerNamesOption = "--speaker-names";
    private const string ScanOverlapsOption = "--scan-overlaps";
    private const string ChannelOption = "--channel";

    /// <summary>
    /// Accepted values of --speaker-names; ToArguments writes only reset, because Parse falls back
    /// to Keep when the option is absent.
    /// </summary>
    private const string KeepValue = "keep";
    private const string ResetValue = "reset";

    /// <summary>
    /// Whitelist that Parse checks every token against, so a new option must be added here as well
    /// as in both methods.
    /// </summary>
    private static readonly string[] KnownOptions =
        [StoreOption, SessionOption, ModelsOption,
         ThreadsOption, ThresholdOption, SpeakersOption, SpeakerNamesOption,
         ScanOverlapsOption, ChannelOption];

    /// <summary>Аргументы для исполнителя: первым <see cref="ModeSwitch"/>.</summary>
    public IReadOnlyList<string> ToArguments()
    {
        // The required options always come first, right after the mode switch; the session id uses
        // invariant culture so its digits do not depend on the current culture.
        List<string> args =
        [
            ModeSwitch,
            StoreOption, StoreRoot,
            SessionOption, SessionId.ToString(CultureInfo.InvariantCulture),
            ModelsOption, ModelsRoot,
        ];

        // Null optional values are left out entirely, and Parse then keeps them null.
        if (Threads is { } threads)
        {
            args.Add(ThreadsOption);
            args.Add(threads.ToString(CultureInfo.InvariantCulture));
        }
        if (Threshold is { } threshold)
        {
            args.Add(ThresholdOption);
            // The "R" format with invariant culture gives a dot-separated string that
            // float.TryParse in Parse reads back, for example 0.5 becomes "0.5".
            args.Add(threshold.ToString("R", CultureInfo.InvariantCulture));
        }
        if (Speakers is { } speakers)
        {
            args.Add(SpeakersOption);
            args.Add(speakers.ToString(CultureInfo.InvariantCulture));
        }
        // Keep is not written, since it is what Parse assumes without the option.
        if (SpeakerNames == SpeakerNamePolicy.Reset)
        {
            args.Add(SpeakerNamesOption);
            args.Add(ResetValue);
        }
        if (ScanOverlaps)
            args.Add(ScanOverlapsOption);
        // Loopback is the default and is omitted; any other enum value that is not Microphone or
        // Both is written as "remote", which Parse maps back to Loopback.
        if (Channel != DiarizationChannelTarget.Loopback)
        {
            args.Add(ChannelOption);
            args.Add(Channel switch
            {
                DiarizationChannelTarget.Microphone => "mic",
                DiarizationChannelTarget.Both => "both",
                _ => "remote",
            });
        }

        return args;
    }

    /// <summary>
    /// Запущен ли исполняемый файл как исполнитель разметки: первым аргументом
    /// идёт <see cref="ModeSwitch"/>.
    /// </summary>
    public static bool IsWorkerMode(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The comparison is ordinal, so a differently cased switch does not enter worker mode.
        return args.Count > 0
            && string.Equals(args[0], ModeSwitch, StringComparison.Ordinal);
    }

    /// <summary>Разбирает аргументы так, чтобы проверка и исполнение не разошлись.</summary>
    /// <returns>Запрос либо <see langword="null"/>, и тогда в <paramref name="error"/> причина.</returns>
    public static DiarizationWorkerRequest? Parse(IReadOnlyList<string> args, out string? error)
    {
        ArgumentNullException.ThrowIfNull(args);
        error = null;

        if (!IsWorkerMode(args))
        {
            error = $"Первым аргументом должен быть {ModeSwitch}.";
            return null;
        }

        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // Starts at 1 to skip the mode switch; each pass consumes a name and, for every option
        // except the switch, the token after it.
        for (int index = 1; index < args.Count; index++)
        {
            string name = args[index];
            // A stray positional value also ends up here, because every token in a name position
            // must be a known option.
            if (Array.IndexOf(KnownOptions, name) < 0)
            {
                error = $"Неизвестная опция или лишний аргумент: {name}.";
                return null;
            }
            // Repeats are errors rather than last-one-wins, for example "--store a --store b".
            if (values.ContainsKey(name))
            {
                error = $"Опция {name} указана повторно.";
                return null;
            }
            // Переключатель без значения.
            if (name == ScanOverlapsOption)
            {
                // The empty string only marks presence; later code reads this entry through
                // ContainsKey alone.
                values[name] = string.Empty;
                continue;
            }
            // A following token that starts with "--" counts as a missing value, so "--store
            // --session 5" fails on --store, and a value beginning with "--" cannot be passed.
            if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                error = $"У опции {name} нет значения.";
                return null;
            }
            values[name] = args[++index];
        }

        // A required value that is empty or only whitespace is treated as not given.
        foreach (string required in new[] { StoreOption, SessionOption, ModelsOption })
        {
            if (!values.TryGetValue(required, out string? value) || string.IsNullOrWhiteSpace(value))
            {
                error = $"Не указана обязательная опция {required}.";
                return null;
            }
        }

        // NumberStyles.None accepts digits only, with no sign, spaces or separators; "0" is
        // refused by the lower bound, and a number too large for long fails TryParse.
        if (!long.TryParse(values[SessionOption], NumberStyles.None, CultureInfo.InvariantCulture, out long sessionId)
            || sessionId < 1)
        {
            error = $"{SessionOption} должен быть положительным целым числом.";
            return null;
        }

        int? threads = null;
        if (values.TryGetValue(ThreadsOption, out string? threadsText))
        {
            // Digits only, so "-2" fails here; range limits are left to the Validate call below.
            if (!int.TryParse(threadsText, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
            {
                error = $"{ThreadsOption} должен быть целым числом.";
                return null;
            }
            threads = value;
        }

        float? threshold = null;
        if (values.TryGetValue(ThresholdOption, out string? thresholdText))
        {
            // NumberStyles.Float with invariant culture accepts a sign, exponent and decimal
            // point, but "0,5" fails.
            if (!float.TryParse(thresholdText, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                error = $"{ThresholdOption} должен быть числом (десятичная точка).";
                return null;
            }
            threshold = value;
        }

        int? speakers = null;
        if (values.TryGetValue(SpeakersOption, out string? speakersText))
        {
            if (!int.TryParse(speakersText, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
            {
                error = $"{SpeakersOption} должен быть целым числом.";
                return null;
            }
            speakers = value;
        }

        SpeakerNamePolicy speakerNames = SpeakerNamePolicy.Keep;
        if (values.TryGetValue(SpeakerNamesOption, out string? namesText))
        {
            // Exact case-sensitive match, so "Reset" is rejected, unlike the channel check below.
            if (namesText == KeepValue)
                speakerNames = SpeakerNamePolicy.Keep;
            else if (namesText == ResetValue)
                speakerNames = SpeakerNamePolicy.Reset;
            else
            {
                error = $"{SpeakerNamesOption} должен быть keep или reset.";
                return null;
            }
        }

        DiarizationChannelTarget channel = DiarizationChannelTarget.Loopback;
        if (values.TryGetValue(ChannelOption, out string? channelText))
        {
            // The channel is lowercased first, so "MIC" works, and each target also has a long
            // alias.
            switch (channelText.ToLowerInvariant())
            {
                case "remote":
                case "loopback":
                    channel = DiarizationChannelTarget.Loopback;
                    break;
                case "mic":
                case "microphone":
                    channel = DiarizationChannelTarget.Microphone;
                    break;
                case "both":
                    channel = DiarizationChannelTarget.Both;
                    break;
                default:
                    error = $"{ChannelOption} должен быть remote, mic или both.";
                    return null;
            }
        }

        // Presence alone turns the switch on; it takes no value.
        bool scanOverlaps = values.ContainsKey(ScanOverlapsOption);
        // Досканирование не размечает заново: параметры разметки с ним бессмысленны.
        if (scanOverlaps && (threshold.HasValue || speakers.HasValue || speakerNames == SpeakerNamePolicy.Reset))
        {
            error = $"{ScanOverlapsOption} не размечает заново: {ThresholdOption}, {SpeakersOption} и {SpeakerNamesOption} reset с ним не нужны.";
            return null;
        }

        // Range checks for threshold, speakers and threads are passed to
        // DiarizationSettings.Validate along with the option names, and a non-null result becomes
        // the parse error.
        error = new DiarizationSettings(false, threshold, speakers, threads, SpeakerNamePolicy.Keep)
            .Validate(ThresholdOption, SpeakersOption, ThreadsOption);
        if (error is not null)
            return null;

        // The store and models paths are passed through exactly as given, with no normalisation.
        return new DiarizationWorkerRequest(
            values[StoreOption], sessionId, values[ModelsOption],
            threads, threshold, speakers, speakerNames, scanOverlaps, channel);
    }
}
