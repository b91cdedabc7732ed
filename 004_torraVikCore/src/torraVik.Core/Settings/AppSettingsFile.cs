/*
 * Loads and saves the application settings as one JSON document. `Load` and `LoadAsync` read the
 * bytes and turn any read failure into a status, not an exception. `Interpret` checks the schema
 * version, and `Read` pulls each known field with a per-field fallback to defaults. `Finish`
 * records whether the file is too new, moves an incompatible file aside and logs the status.
 * `Save` and `SaveAsync` run under one gate. They refuse to write once the last load saw a newer
 * schema, and otherwise write every section through `Serialize`.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using torraVik.Core.Update;

namespace torraVik.Core.Settings;

/// <summary>
/// Файл настроек <c>settings.json</c> в каталоге настроек: чтение с отчётом о состоянии файла и атомарная
/// запись (временный файл рядом и замена одним переименованием).
/// </summary>
/// <remarks>
/// Повреждённый файл откладывается рядом (<c>settings.json.bad-&lt;время&gt;</c>), настройки начинаются
/// с умолчаний (<see cref="AppSettingsLoadStatus.IncompatibleFormat"/>). Файл более новой схемы читается по
/// известным полям и не перезаписывается (<see cref="AppSettingsLoadStatus.TooNew"/>): запись стёрла бы
/// неизвестные этой версии поля. Поле с недопустимым значением берётся по умолчанию, остальные читаются.
/// </remarks>
public sealed class AppSettingsFile
{
    /// <summary>Имя файла настроек.</summary>
    public const string FileName = "settings.json";

    /// <summary>
    /// Only the timestamp in the backup name uses this clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AppSettingsFile> _logger;
    /// <summary>
    /// Serializes `Save` and `SaveAsync` on this instance, so two writes never overlap on the same
    /// path. Loads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Файл более новой схемы не затирается. Устанавливается при чтении.
    private volatile bool _tooNew;

    /// <param name="directory">Каталог настроек.</param>
    /// <param name="timeProvider">Время для имени отложенного повреждённого файла.</param>
    /// <param name="logger">Журнал чтения и записи; пути и значения настроек в него не попадают.</param>
    public AppSettingsFile(string directory, TimeProvider timeProvider, ILogger<AppSettingsFile> logger)
    {
        // A blank or null directory fails here, before any path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _timeProvider = timeProvider;
        _logger = logger;
        // `GetFullPath` resolves a relative directory once, against the current directory at
        // construction, so a later change of the current directory does not move the file.
        Path = System.IO.Path.Combine(System.IO.Path.GetFullPath(directory), FileName);
    }

    /// <summary>Полный путь файла настроек.</summary>
    public string Path { get; }

    /// <summary>Читает настройки; сбой чтения не бросает исключение, а отражается в статусе.</summary>
    public AppSettingsLoadResult Load()
    {
        // `bytes` stays null only when the read throws one of the caught types, and in that case
        // `failure` is set instead.
        byte[]? bytes = null;
        AppSettingsLoadResult? failure = null;
        try
        {
            // A missing file or directory is an `IOException` subclass, so it lands in the catch
            // and becomes `Missing` instead of escaping. Other exception types still propagate.
            bytes = File.ReadAllBytes(Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failure = ReadFailure(exception);
        }

        // The null-forgiving `bytes!` holds because `Interpret` runs only when `failure` is null,
        // which means the read succeeded.
        return Finish(failure ?? Interpret(bytes!));
    }

    /// <summary>Асинхронная <see cref="Load"/>.</summary>
    public async Task<AppSettingsLoadResult> LoadAsync(CancellationToken cancellationToken)
    {
        byte[]? bytes = null;
        AppSettingsLoadResult? failure = null;
        try
        {
            // Cancellation raises `OperationCanceledException`, which the filter below does not
            // catch, so it reaches the caller.
            bytes = await File.ReadAllBytesAsync(Path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failure = ReadFailure(exception);
        }

        // The same pairing as in `Load`: exactly one of `failure` and `bytes` is set by this
        // point.
        return Finish(failure ?? Interpret(bytes!));
    }

    /// <summary>Сохраняет настройки атомарно.</summary>
    /// <exception cref="InvalidOperationException">Файл записан более новой версией и не перезаписывается.</exception>
    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Blocks the calling thread until any other save on this instance has finished.
        _gate.Wait();
        try
        {
            // The check runs inside the gate. The flag reflects only the most recent `Load` or
            // `LoadAsync` on this instance.
            ThrowIfTooNew();
            // Creates the settings directory on the first save. It is a no-op when the directory
            // already exists.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            UpdateJson.WriteAtomic(Path, Serialize(settings));
        }
        finally
        {
            // Releasing in `finally` means a failed write or the too-new refusal never leaves the
            // gate held.
            _gate.Release();
        }
    }

    /// <summary>Асинхронная <see cref="Save"/>.</summary>
    /// <exception cref="InvalidOperationException">Файл записан более новой версией и не перезаписывается.</exception>
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // If cancellation fires while waiting, the exception is thrown before the `try`, so no
        // `Release` runs for a gate that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfTooNew();
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            await UpdateJson.WriteAtomicAsync(Path, Serialize(settings), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Throws when the last load classified the file as `TooNew`.
    /// </summary>
    private void ThrowIfTooNew()
    {
        if (_tooNew)
        {
            throw new InvalidOperationException(
                "Файл настроек записан более новой версией приложения: запись запрещена, чтобы не потерять его поля.");
        }
    }

    /// <summary>
    /// An absent file or directory is normal on first start: `Missing`, with no problem text. Any
    /// other I/O or access error is `Unreadable`. Only the exception type name is kept, so no path
    /// reaches the log.
    /// </summary>
    private static AppSettingsLoadResult ReadFailure(Exception exception) =>
        exception is FileNotFoundException or DirectoryNotFoundException
            ? new(new AppSettings(), AppSettingsLoadStatus.Missing, null)
            : new(new AppSettings(), AppSettingsLoadStatus.Unreadable, exception.GetType().Name);

    /// <summary>
    /// Every load path ends here. `Finish` updates the too-new flag, handles backup and logging,
    /// then returns the result unchanged.
    /// </summary>
    private AppSettingsLoadResult Finish(AppSettingsLoadResult result)
    {
        // Recomputed on every load. A later successful load of a compatible file clears the write
        // ban.
        _tooNew = result.Status == AppSettingsLoadStatus.TooNew;
        if (result.Status == AppSettingsLoadStatus.IncompatibleFormat)
        {
            // Only a format problem moves the file aside. An `Unreadable` file stays where it is.
            MoveToBackup();
        }

        // `Loaded` and `Missing` are ordinary and go to Information. Every other status, including
        // `TooNew`, goes to Warning along with its problem text.
        if (result.Status is AppSettingsLoadStatus.Loaded or AppSettingsLoadStatus.Missing)
        {
            _logger.LogInformation("Настройки: {Status}", result.Status);
        }
        else
        {
            _logger.LogWarning("Настройки: {Status} ({Problem})", result.Status, result.Problem);
        }

        return result;
    }

    private void MoveToBackup()
    {
        // The stamp is local time in a fixed 15-character `yyyyMMdd-HHmmss` form with invariant
        // digits, so it does not depend on the user's culture.
        var stamp = _timeProvider.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var target = Path + ".bad-" + stamp;
        // If a backup with this stamp already exists, for example from two bad loads in the same
        // second, `-1`, `-2` and so on are appended until a free name is found.
        for (var attempt = 1; File.Exists(target); attempt++)
        {
            target = $"{Path}.bad-{stamp}-{attempt}";
        }

        try
        {
            // On success the settings path is empty, so the next save writes a fresh file instead
            // of replacing the bad one in place.
            File.Move(Path, target);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Не отложенный файл перепишется первой записью.
            _logger.LogWarning("Настройки: повреждённый файл не удалось отложить ({ErrorType})", exception.GetType().Name);
        }
    }

    // --- формат файла -------------------------------------------------------------------------

    private AppSettingsLoadResult Interpret(byte[] bytes)
    {
        JsonDocument document;
        try
        {
            // The parser tolerates trailing commas and comments, so a hand-edited file still
            // loads. Nesting deeper than 32 levels is treated as a parse failure.
            document = UpdateJson.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 32,
            });
        }
        catch (JsonException)
        {
            // A parse error discards the whole file in favour of defaults and triggers the backup
            // in `Finish`.
            return Reset("файл не является JSON");
        }

        // `JsonDocument` holds pooled memory, so it is disposed once every field has been read out
        // of it.
        using (document)
        {
            var root = document.RootElement;
            // A top-level array or scalar has no sections to read, so it is treated as
            // incompatible.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Reset("корень файла не объект");
            }

            // The version must be a JSON number that fits in an `int` and is at least the oldest
            // migratable schema. For example, `"3"` (a string), `3.5` or a value below the minimum
            // all reset to defaults.
            if (!root.TryGetProperty("schemaVersion", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var schema)
                || schema < AppSettings.MinMigratableSchemaVersion)
            {
                return Reset("нет допустимой версии схемы");
            }

            // Fields are read even for a newer schema, so known values still apply while the file
            // itself stays protected from writes.
            var settings = Read(root);
            // A version above the current one is `TooNew`; the problem text carries both numbers.
            // Anything from the minimum up to the current version is `Loaded`.
            return schema > AppSettings.CurrentSchemaVersion
                ? new(settings, AppSettingsLoadStatus.TooNew,
                    $"версия схемы {schema} больше поддерживаемой {AppSettings.CurrentSchemaVersion}")
                : new(settings, AppSettingsLoadStatus.Loaded, null);
        }
    }

    /// <summary>
    /// Every format failure yields a fresh default `AppSettings`, tagged `IncompatibleFormat` with
    /// a short reason.
    /// </summary>
    private static AppSettingsLoadResult Reset(string problem) =>
        new(new AppSettings(), AppSettingsLoadStatus.IncompatibleFormat, problem);

    /// <summary>
    /// Each field has a dotted path such as `recording.meName`. `Field` drops everything up to the
    /// first dot and looks up `meName` in the section. The full path appears only in warnings. A
    /// missing section makes all of its fields fall back to the value in `defaults`.
    /// </summary>
    private AppSettings Read(JsonElement root)
    {
        var defaults = new AppSettings();
        var recording = Section(root, "recording");
        var appearance = Section(root, "appearance");
        var windows = Section(root, "windows");
        var firstRun = Section(root, "firstRun");
        var license = Section(root, "license");
        var support = Section(root, "support");
        var overlaps = Section(root, "overlaps");

        return new AppSettings
        {
            Recording = new RecordingSettings
            {
                Microphone = Text(recording, "recording.microphone", defaults.Recording.Microphone),
                Speaker = Text(recording, "recording.speaker", defaults.Recording.Speaker),
                MeName = Text(recording, "recording.meName", defaults.Recording.MeName),
                ConsentConfirmed = Flag(recording, "recording.consentConfirmed", defaults.Recording.ConsentConfirmed),
                ConsentReminder = Flag(recording, "recording.consentReminder", defaults.Recording.ConsentReminder),
                MultipleMicSpeakers = Flag(recording, "recording.multipleMicSpeakers", defaults.Recording.MultipleMicSpeakers),
            },
            Appearance = new AppearanceSettings
            {
                Theme = Choice(appearance, "appearance.theme", ThemeNames, defaults.Appearance.Theme),
                Language = Choice(appearance, "appearance.language", LanguageNames, defaults.Appearance.Language),
            },
            Windows = new WindowSettings
            {
                RecordingView = Choice(windows, "windows.recordingView", RecordingViewNames, defaults.Windows.RecordingView),
            },
            FirstRun = new FirstRunSettings
            {
                Completed = Flag(firstRun, "firstRun.completed", defaults.FirstRun.Completed),
            },
            License = new LicenseSettings
            {
                Usage = Choice(license, "license.usage", UsageNames, defaults.License.Usage),
                AcceptedEula = Text(license, "license.acceptedEula", defaults.License.AcceptedEula),
            },
            Support = new SupportSettings
            {
                BannerHiddenUntil = Time(support, "support.bannerHiddenUntil", defaults.Support.BannerHiddenUntil),
            },
            Overlaps = new OverlapSettings
            {
                AutoProcess = Flag(overlaps, "overlaps.autoProcess", defaults.Overlaps.AutoProcess),
            },
        };
    }

    /// <summary>
    /// Every section and field is written on each save, so fields absent from an older file are
    /// filled in. `schemaVersion` is always the current one.
    /// </summary>
    private static byte[] Serialize(AppSettings settings)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed, and so flushed, at the end of this inner block, before `ToArray`
        // copies the buffer.
        using (var writer = new Utf8JsonWriter(buffer, UpdateJson.WriteOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", AppSettings.CurrentSchemaVersion);

            writer.WriteStartObject("recording");
            writer.WriteString("microphone", settings.Recording.Microphone);
            writer.WriteString("speaker", settings.Recording.Speaker);
            writer.WriteString("meName", settings.Recording.MeName);
            writer.WriteBoolean("consentConfirmed", settings.Recording.ConsentConfirmed);
            writer.WriteBoolean("consentReminder", settings.Recording.ConsentReminder);
            writer.WriteBoolean("multipleMicSpeakers", settings.Recording.MultipleMicSpeakers);
            writer.WriteEndObject();

            writer.WriteStartObject("appearance");
            writer.WriteString("theme", NameOf(ThemeNames, settings.Appearance.Theme));
            writer.WriteString("language", NameOf(LanguageNames, settings.Appearance.Language));
            writer.WriteEndObject();

            writer.WriteStartObject("windows");
            writer.WriteString("recordingView", NameOf(RecordingViewNames, settings.Windows.RecordingView));
            writer.WriteEndObject();

            writer.WriteStartObject("firstRun");
            writer.WriteBoolean("completed", settings.FirstRun.Completed);
            writer.WriteEndObject();

            writer.WriteStartObject("license");
            writer.WriteString("usage", NameOf(UsageNames, settings.License.Usage));
            writer.WriteString("acceptedEula", settings.License.AcceptedEula);
            writer.WriteEndObject();

            writer.WriteStartObject("support");
            // With no time set, `null` is written as a JSON null. On reading, `Time` turns that
            // back into null.
            writer.WriteString("bannerHiddenUntil", settings.Support.BannerHiddenUntil is { } until ? UpdateJson.FormatTime(until) : null);
            writer.WriteEndObject();

            writer.WriteStartObject("overlaps");
            writer.WriteBoolean("autoProcess", settings.Overlaps.AutoProcess);
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        return buffer.ToArray();
    }

    // Имена значений в файле задаются явно: перестановка членов перечисления не меняет записанное.
    private static readonly (string Name, ThemeChoice Value)[] ThemeNames =
        [("follow", ThemeChoice.Follow), ("light", ThemeChoice.Light), ("dark", ThemeChoice.Dark)];

    /// <summary>
    /// Maps each value to a fixed file name. A name absent from a table is rejected on read.
    /// </summary>
    private static readonly (string Name, LanguageChoice Value)[] LanguageNames =
        [("follow", LanguageChoice.Follow), ("ru", LanguageChoice.Russian), ("en", LanguageChoice.English)];

    private static readonly (string Name, RecordingView Value)[] RecordingViewNames =
        [("feed", RecordingView.Feed), ("dock", RecordingView.Dock)];

    private static readonly (string Name, UsageType Value)[] UsageNames =
        [("personal", UsageType.Personal), ("commercial", UsageType.Commercial)];

    /// <summary>
    /// `First` throws `InvalidOperationException` for a value missing from the table, such as an
    /// enum value cast from an undefined number.
    /// </summary>
    private static string NameOf<T>((string Name, T Value)[] names, T value) where T : struct, Enum =>
        names.First(pair => EqualityComparer<T>.Default.Equals(pair.Value, value)).Name;

    /// <summary>
    /// A section that is absent, or present but not an object, counts as absent, so all of its
    /// fields take their defaults.
    /// </summary>
    private static JsonElement? Section(JsonElement root, string name) =>
        root.TryGetProperty(name, out var section) && section.ValueKind == JsonValueKind.Object ? section : null;

    /// <summary>Значение поля раздела; отсутствующее поле — <c>null</c> без записи в журнал.</summary>
    private static JsonElement? Field(JsonElement? section, string path) =>
        section is { } value && value.TryGetProperty(path[(path.IndexOf('.') + 1)..], out var field) ? field : null;

    /// <summary>
    /// Logs only the field path, never the rejected value, and returns the fallback unchanged.
    /// </summary>
    private T Invalid<T>(string path, T fallback)
    {
        _logger.LogWarning("Настройки: поле {Field} недопустимо, взято значение по умолчанию", path);
        return fallback;
    }

    /// <summary>
    /// An absent field takes the fallback silently. An explicit JSON `null` is kept as null. A
    /// string is used as is. A number, boolean or object is invalid and takes the fallback with a
    /// warning.
    /// </summary>
    private string? Text(JsonElement? section, string path, string? fallback) => Field(section, path) switch
    {
        null => fallback,
        { ValueKind: JsonValueKind.Null } => null,
        { ValueKind: JsonValueKind.String } field => field.GetString(),
        _ => Invalid(path, fallback),
    };

    /// <summary>
    /// Only the literals `true` and `false` count. For example, `"true"` as a string or `1` is
    /// invalid and falls back with a warning.
    /// </summary>
    private bool Flag(JsonElement? section, string path, bool fallback) => Field(section, path) switch
    {
        null => fallback,
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        _ => Invalid(path, fallback),
    };

    /// <summary>
    /// A string that `UpdateJson.TryParseTime` cannot parse falls through to the invalid arm, so
    /// the fallback time is used and a warning is logged.
    /// </summary>
    private DateTimeOffset? Time(JsonElement? section, string path, DateTimeOffset? fallback) => Field(section, path) switch
    {
        null => fallback,
        { ValueKind: JsonValueKind.Null } => null,
        { ValueKind: JsonValueKind.String } field when UpdateJson.TryParseTime(field.GetString(), out var time) => time,
        _ => Invalid(path, fallback),
    };

    /// <summary>
    /// Matches the stored text against the name table with an ordinal, case-sensitive comparison.
    /// For example, `"dark"` gives `ThemeChoice.Dark`, but `"Dark"` is invalid and falls back.
    /// </summary>
    private T Choice<T>(JsonElement? section, string path, (string Name, T Value)[] names, T fallback) where T : struct, Enum
    {
        if (Field(section, path) is not { } field)
        {
            return fallback;
        }

        // A non-string value becomes null here. Null never equals any name in the tables, so it
        // always ends as invalid.
        var text = field.ValueKind == JsonValueKind.String ? field.GetString() : null;
        foreach (var (name, value) in names)
        {
            if (name == text)
            {
                return value;
            }
        }

        // The text was present but unknown, so the field takes its default and a warning is
        // logged.
        return Invalid(path, fallback);
    }
}
