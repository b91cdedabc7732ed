/*
 * Describes one overlap-worker run and converts it to and from the command-line arguments of a
 * separate process. ToArguments builds the list headed by the mode switch. IsWorkerMode checks
 * incoming arguments for that switch, and Parse validates them strictly and rebuilds the request.
 * Parse returns null, with a message in error, at the first problem it meets. An empty MomentIds
 * list is sent as all, and Parse reads all back as an empty list. Threads and the automatic flag
 * are optional and are written only when set.
 */
using System.Globalization;

namespace torraVik.Core.Overlaps.Worker;

/// <summary>Неизменяемый контракт запуска строго для одной сессии в отдельном процессе.</summary>
public sealed record OverlapWorkerRequest(
    string StoreRoot,
    long SessionId,
    string ModelsRoot,
    IReadOnlyList<long> MomentIds,
    int? Threads = null,
    bool Automatic = false)
{
    /// <summary>
    /// Must be the very first argument; IsWorkerMode and Parse check only position zero.
    /// </summary>
    public const string ModeSwitch = "--overlaps-worker";

    /// <summary>Границы документированного аргументного контракта: больше 10 000 моментов следует передавать значением all.</summary>
    public const int MaxMoments = 10_000;

    private const string StoreOption = "--store";
    private const string SessionOption = "--session";
    private const string ModelsOption = "--models";
    private const string MomentsOption = "--moments";
    private const string ThreadsOption = "--threads";
    private const string AutoOption = "--auto";
    private const string AllValue = "all";

    /// <summary>
    /// The complete whitelist: any other token at an option position, including a stray value,
    /// makes Parse fail.
    /// </summary>
    private static readonly string[] KnownOptions =
    [
        StoreOption,
        SessionOption,
        ModelsOption,
        MomentsOption,
        ThreadsOption,
        AutoOption
    ];

    /// <summary>Машинный список аргументов worker-а; каждый путь является отдельным элементом без shell-сцепления.</summary>
    public IReadOnlyList<string> ToArguments()
    {
        // Every option and value is its own element, and ids are joined by commas using the
        // invariant culture. An empty id list is written as all.
        var arguments = new List<string>
        {
            ModeSwitch,
            StoreOption,
            StoreRoot,
            SessionOption,
            SessionId.ToString(CultureInfo.InvariantCulture),
            ModelsOption,
            ModelsRoot,
            MomentsOption,
            MomentIds.Count == 0
                ? AllValue
                : string.Join(',', MomentIds.Select(id => id.ToString(CultureInfo.InvariantCulture)))
        };

        if (Threads is { } threadCount)
        {
            arguments.Add(ThreadsOption);
            arguments.Add(threadCount.ToString(CultureInfo.InvariantCulture));
        }

        if (Automatic)
            arguments.Add(AutoOption);

        return arguments;
    }

    public static bool IsWorkerMode(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Count > 0 && string.Equals(args[0], ModeSwitch, StringComparison.Ordinal);
    }

    /// <summary>Строгий parse без side effects.</summary>
    public static OverlapWorkerRequest? Parse(IReadOnlyList<string> args, out string? error)
    {
        ArgumentNullException.ThrowIfNull(args);

        error = null;
        if (!IsWorkerMode(args))
        {
            error = $"Первым аргументом должен быть {ModeSwitch}.";
            return null;
        }

        // Ordinal keys, so option names match only with exact case.
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int index = 1; index < args.Count; index++)
        {
            string token = args[index];
            if (Array.IndexOf(KnownOptions, token) < 0)
            {
                error = $"Неизвестная опция или лишний аргумент: {token}.";
                return null;
            }

            if (options.ContainsKey(token))
            {
                error = $"Опция {token} указана повторно.";
                return null;
            }

            // --auto takes no value; the empty string only marks that it was present.
            if (token == AutoOption)
            {
                options[token] = string.Empty;
                continue;
            }

            // A value is missing if the arguments end here, if the next token starts with --, or
            // if it is blank. So a value beginning with -- is rejected as missing.
            if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(args[index + 1]))
            {
                error = $"У опции {token} нет значения.";
                return null;
            }

            // The pre-increment consumes the value so the loop continues at the next option name.
            options[token] = args[++index];
        }

        foreach (string required in new[] { StoreOption, SessionOption, ModelsOption, MomentsOption })
        {
            if (!options.ContainsKey(required))
            {
                error = $"Не указана обязательная опция {required}.";
                return null;
            }
        }

        // NumberStyles.None accepts digits only, with no sign, spaces or separators. Together with
        // the lower bound this rejects "0", "-3" and " 5".
        if (!long.TryParse(options[SessionOption], NumberStyles.None, CultureInfo.InvariantCulture, out long sessionId)
            || sessionId < 1)
        {
            error = $"{SessionOption} должен быть положительным целым числом.";
            return null;
        }

        if (!TryParseMoments(options[MomentsOption], out var moments, out error))
            return null;

        int? threadCount = null;
        if (options.TryGetValue(ThreadsOption, out string? threadText))
        {
            // Threads must lie between 1 and OverlapProcessingOptions.MaxThreads inclusive.
            if (!int.TryParse(threadText, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                || parsed < 1 || parsed > OverlapProcessingOptions.MaxThreads)
            {
                error = $"{ThreadsOption} должен быть целым числом от 1 до {OverlapProcessingOptions.MaxThreads}.";
                return null;
            }

            threadCount = parsed;
        }

        // Automatic comes only from whether --auto appeared.
        return new OverlapWorkerRequest(
            options[StoreOption],
            sessionId,
            options[ModelsOption],
            moments,
            threadCount,
            options.ContainsKey(AutoOption));
    }

    private static bool TryParseMoments(string text, out List<long> moments, out string? error)
    {
        moments = [];
        error = null;
        // all succeeds with an empty list, which is the same form ToArguments turns into all.
        if (string.Equals(text, AllValue, StringComparison.Ordinal))
            return true;

        var seen = new HashSet<long>();
        // Empty pieces, as in "1,,2" or a trailing comma, fail TryParse and reject the whole list.
        foreach (string piece in text.Split(','))
        {
            if (!long.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out long id) || id < 1)
            {
                error = $"{MomentsOption} должен быть списком положительных номеров через запятую или all.";
                return false;
            }

            // Duplicates are dropped and first-occurrence order is kept, so "3,1,3" yields [3, 1].
            if (seen.Add(id)) moments.Add(id);
        }

        // The limit is checked after duplicates are removed, so 10,001 entries containing one
        // duplicate still pass.
        if (moments.Count > MaxMoments)
        {
            error = $"В {MomentsOption} не больше {MaxMoments} моментов; для остальных используйте {AllValue}.";
            return false;
        }

        return true;
    }
}
