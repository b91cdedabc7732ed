/*
 * Converts the update state to and from the bytes of the state file, which UpdateStateFile reads
 * through Interpret and writes through Save and SaveAsync. Parse first checks the document shape
 * and format. A damaged document or format yields Reset, and a higher format yields Newer with an
 * empty state. Otherwise each top-level section is read on its own terms: a bad time becomes null,
 * a bad pending or notice object is dropped whole, and the status stays Loaded. Serialize writes
 * every known field, using explicit nulls, and clamps failedAttempts, so its output passes Parse's
 * checks.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace torraVik.Core.Update;

/// <summary>
/// Сериализация и разбор состояния обновления. Файл более новой версии помечается как
/// <see cref="UpdateStateLoadStatus.Newer"/>, потому что последующая запись удалила бы неизвестные поля.
/// Ожидающее обновление с недопустимым известным полем снимается целиком, так как его согласованность нарушена.
/// </summary>
internal static class UpdateStateJson
{
    /// <summary>
    /// The only format Serialize writes and the highest one Parse accepts. Any file with a larger
    /// value is treated as Newer.
    /// </summary>
    private const int Format = 1;

    /// <summary>
    /// Upper bound for pending.size, checked in TryReadPending. The accepted range is 1 through
    /// 2147483647, and zero is rejected.
    /// </summary>
    private const long MaxFileSize = 2147483647L;

    /// <summary>
    /// Upper bound for pending.installedSize. Unlike size, zero is allowed here, so the range is 0
    /// through 4294967295.
    /// </summary>
    private const long MaxInstalledSize = 4294967295L;

    /// <summary>
    /// Разбирает файл состояния. Недопустимые необязательные поля пропускаются с записью в журнал.
    /// </summary>
    /// <param name="utf8">Файл состояния.</param>
    /// <param name="logger">Журнал пропущенных полей.</param>
    /// <returns>Разобранное состояние.</returns>
    public static UpdateStateLoadResult Parse(byte[] utf8, ILogger logger)
    {
        // JsonDocumentOptions is a struct, so the assignment below copies UpdateJson.ReadOptions.
        // Enabling comments and trailing commas changes only this local copy. Only JsonException
        // is turned into Reset, and any other exception from UpdateJson.Parse propagates to the
        // caller.
        JsonDocument document;
        try
        {
            JsonDocumentOptions options = UpdateJson.ReadOptions;
            options.CommentHandling = JsonCommentHandling.Skip;
            options.AllowTrailingCommas = true;
            document = UpdateJson.Parse(utf8, options);
        }
        catch (JsonException)
        {
            return Reset("файл не является JSON");
        }

        // Disposing the document invalidates every JsonElement taken from it. All strings and
        // values are therefore extracted into the new UpdateState before this block ends.
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Reset("корень файла не объект");
            }

            // The format must be a JSON integer that fits in Int32 and is at least 1. For example,
            // "1" as a string, 1.5 and 0 all lead to Reset.
            if (!root.TryGetProperty("format", out JsonElement format)
                || format.ValueKind != JsonValueKind.Number
                || !format.TryGetInt32(out int formatValue)
                || formatValue < 1)
            {
                return Reset("нет допустимого поля format");
            }

            // Example: format 2 returns Newer with an empty state. UpdateStateFile.Load then sets
            // _newerFormat, so later saves throw instead of overwriting the file.
            if (formatValue > Format)
            {
                return new(
                    new(),
                    UpdateStateLoadStatus.Newer,
                    $"format {formatValue} больше поддерживаемого {Format}: запись запрещена");
            }

            // Each section is read independently and logs its own warning. One invalid section
            // never turns the result into Reset.
            var state = new UpdateState
            {
                LastSuccessfulCheck = ReadTime(root, "lastSuccessfulCheck", logger),
                LastAcceptedPublished = ReadTime(root, "lastAcceptedPublished", logger),
                Pending = ReadPending(root, logger),
                Notice = ReadNotice(root, logger),
            };
            return new(state, UpdateStateLoadStatus.Loaded, null);
        }
    }

    /// <summary>
    /// Сериализует состояние в UTF-8 без BOM.
    /// </summary>
    /// <param name="state">Состояние.</param>
    /// <returns>Содержимое файла состояния.</returns>
    public static byte[] Serialize(UpdateState state)
    {
        using MemoryStream stream = new();
        // The writer must be disposed, which flushes it, before ToArray. Otherwise buffered output
        // would be missing from the stream.
        using (Utf8JsonWriter writer = new(stream, UpdateJson.WriteOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", Format);
            WriteTime(writer, "lastSuccessfulCheck", state.LastSuccessfulCheck);
            WriteTime(writer, "lastAcceptedPublished", state.LastAcceptedPublished);
            // An absent pending is written as an explicit null. ReadPending treats null and a
            // missing property the same way.
            if (state.Pending is { } pending)
            {
                writer.WriteStartObject("pending");
                WritePending(writer, pending);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNull("pending");
            }

            if (state.Notice is { } notice)
            {
                writer.WriteStartObject("notice");
                WriteNotice(writer, notice);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNull("notice");
            }

            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    private static UpdateStateLoadResult Reset(string problem)
    {
        return new(new(), UpdateStateLoadStatus.Reset, problem);
    }

    private static void WriteTime(Utf8JsonWriter writer, string name, DateTimeOffset? value)
    {
        if (value is { } time)
        {
            writer.WriteString(name, UpdateJson.FormatTime(time));
        }
        else
        {
            writer.WriteNull(name);
        }
    }

    private static void WritePending(Utf8JsonWriter writer, PendingUpdate pending)
    {
        writer.WriteString("version", pending.Version.ToString());
        writer.WriteString("channel", UpdateNames.Of(pending.Channel));
        writer.WriteString("culture", pending.Culture);
        writer.WriteString("file", pending.FileName);
        writer.WriteNumber("size", pending.Size);
        writer.WriteString("sha256", pending.Sha256);
        writer.WriteNumber("installedSize", pending.InstalledSize);
        writer.WriteString("published", UpdateJson.FormatTime(pending.Published));
        writer.WriteString("eulaVersion", pending.EulaVersion);
        writer.WriteString("notesRu", pending.NotesRu);
        writer.WriteString("notesEn", pending.NotesEn);
        writer.WriteBoolean("answered", pending.Answered);
        writer.WriteBoolean("downloaded", pending.Downloaded);
        // The clamp keeps the written value inside the 0..2 range that TryAttempts accepts. For
        // example, 5 is stored as 2 and -1 as 0. Without it, a reload would drop the whole pending
        // update.
        writer.WriteNumber("failedAttempts", Math.Clamp(pending.FailedAttempts, 0, 2));
        if (pending.LastFailure is { } failure)
        {
            writer.WriteStartObject("lastFailure");
            writer.WriteString("kind", UpdateNames.Of(failure.Kind));
            if (failure.MsiExitCode is { } code)
            {
                writer.WriteNumber("code", code);
            }
            else
            {
                writer.WriteNull("code");
            }

            writer.WriteString("at", UpdateJson.FormatTime(failure.At));
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteNull("lastFailure");
        }

        WriteTime(writer, "installLaunchedAt", pending.InstallLaunchedAt);
        // When there is no mode, the null string is written as a JSON null, which TryOptionalMode
        // accepts on read.
        writer.WriteString("installLaunchedMode",
            pending.InstallLaunchedMode is { } mode ? UpdateNames.Of(mode) : null);
        writer.WriteBoolean("rebootRequired", pending.RebootRequired);
    }

    private static void WriteNotice(Utf8JsonWriter writer, UpdateNotice notice)
    {
        writer.WriteString("kind", UpdateNames.Of(notice.Kind));
        writer.WriteString("version", notice.Version.ToString());
        if (notice.MsiExitCode is { } code)
        {
            writer.WriteNumber("code", code);
        }
        else
        {
            writer.WriteNull("code");
        }

        writer.WriteString("runningVersion", notice.RunningVersion.ToString());
        writer.WriteBoolean("retryAtClose", notice.RetryAtClose);
    }

    /// <summary>
    /// A missing property or a null gives null silently. A non-string or unparseable value also
    /// gives null, but with a warning, and it never causes a reset.
    /// </summary>
    private static DateTimeOffset? ReadTime(JsonElement parent, string name, ILogger logger)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.String && UpdateJson.TryParseTime(element.GetString(), out DateTimeOffset time))
        {
            return time;
        }

        logger.LogWarning("Состояние обновления: поле {Field} недопустимо и пропущено", name);
        return null;
    }

    private static PendingUpdate? ReadPending(JsonElement root, ILogger logger)
    {
        if (!root.TryGetProperty("pending", out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        PendingUpdate? pending = null;
        // A pending value that is not an object is reported under the field name "pending". An
        // object is validated field by field.
        string? problem = element.ValueKind == JsonValueKind.Object ? TryReadPending(element, out pending) : "pending";
        if (problem is null)
        {
            return pending;
        }

        logger.LogWarning("Состояние обновления: поле {Field} недопустимо, ожидающее обновление снято", problem);
        return null;
    }

    /// <returns>Имя первого недопустимого поля или <c>null</c>, когда все известные поля корректны.</returns>
    private static string? TryReadPending(JsonElement element, out PendingUpdate? pending)
    {
        // Checks run in a fixed order and stop at the first invalid field, whose name is returned
        // for the log. pending stays null unless every check passes.
        pending = null;
        if (!TryString(element, "version", out string? version) || !ProductVersion.TryParse(version, out ProductVersion parsedVersion))
        {
            return "pending.version";
        }

        if (!TryString(element, "channel", out string? channel) || !UpdateNames.TryChannel(channel, out UpdateChannel parsedChannel))
        {
            return "pending.channel";
        }

        // The pattern compares exact strings, so only "ru-RU" and "en-US" are accepted. For
        // example, "ru-ru" drops the pending update.
        if (!TryString(element, "culture", out string? culture) || culture is not ("ru-RU" or "en-US"))
        {
            return "pending.culture";
        }

        if (!TryString(element, "file", out string? file) || !UpdateJson.IsValidFileName(file))
        {
            return "pending.file";
        }

        // TryLong rejects fractional numbers, so 1.5 fails here just as 0 and values above
        // MaxFileSize do.
        if (!TryLong(element, "size", out long size) || size < 1 || size > MaxFileSize)
        {
            return "pending.size";
        }

        if (!TryString(element, "sha256", out string? hash) || !UpdateJson.IsValidSha256(hash))
        {
            return "pending.sha256";
        }

        if (!TryLong(element, "installedSize", out long installed) || installed < 0 || installed > MaxInstalledSize)
        {
            return "pending.installedSize";
        }

        if (!TryString(element, "published", out string? published) || !UpdateJson.TryParseTime(published, out DateTimeOffset parsedPublished))
        {
            return "pending.published";
        }

        // eulaVersion may be missing or null. When present, it must pass
        // LicenseRules.IsValidEulaVersion.
        if (!TryOptionalString(element, "eulaVersion", out string? eula)
            || eula is not null && !Settings.LicenseRules.IsValidEulaVersion(eula))
        {
            return "pending.eulaVersion";
        }

        // The notes may be missing or null, and any string is accepted. Only a value of another
        // type, such as a number, is invalid.
        if (!TryOptionalString(element, "notesRu", out string? notesRu))
        {
            return "pending.notesRu";
        }

        if (!TryOptionalString(element, "notesEn", out string? notesEn))
        {
            return "pending.notesEn";
        }

        // A missing flag reads as false, but an explicit null is invalid. That is because TryBool
        // accepts only true and false kinds once the property exists.
        if (!TryBool(element, "answered", out bool answered))
        {
            return "pending.answered";
        }

        if (!TryBool(element, "downloaded", out bool downloaded))
        {
            return "pending.downloaded";
        }

        // A missing count means 0. A null or a value outside 0..2, such as 3, drops the pending
        // update, which is why Serialize clamps before writing.
        if (!TryAttempts(element, out int attempts))
        {
            return "pending.failedAttempts";
        }

        // A missing or null lastFailure is valid and means no failure. A malformed object is
        // invalid.
        if (!TryFailure(element, out InstallFailure? failure))
        {
            return "pending.lastFailure";
        }

        if (!TryOptionalTime(element, "installLaunchedAt", out DateTimeOffset? launchedAt))
        {
            return "pending.installLaunchedAt";
        }

        if (!TryOptionalMode(element, out InstallMode? launchedMode))
        {
            return "pending.installLaunchedMode";
        }

        if (!TryBool(element, "rebootRequired", out bool reboot))
        {
            return "pending.rebootRequired";
        }

        // Required fields go through the constructor, and the mutable progress flags are set in
        // the initializer.
        pending = new PendingUpdate(parsedVersion, parsedChannel, culture, file, size, hash, installed, parsedPublished,
            eula, notesRu, notesEn)
        {
            Answered = answered,
            Downloaded = downloaded,
            FailedAttempts = attempts,
            LastFailure = failure,
            InstallLaunchedAt = launchedAt,
            InstallLaunchedMode = launchedMode,
            RebootRequired = reboot,
        };
        return null;
    }

    /// <summary>
    /// The notice is all or nothing. Any missing or invalid required part, or a non-object value,
    /// logs one warning and returns null.
    /// </summary>
    private static UpdateNotice? ReadNotice(JsonElement root, ILogger logger)
    {
        if (!root.TryGetProperty("notice", out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Only code is optional here. A missing retryAtClose reads as false, while kind, version
        // and runningVersion must be strings that parse.
        if (element.ValueKind == JsonValueKind.Object
            && TryString(element, "kind", out string? kind) && UpdateNames.TryNoticeKind(kind, out UpdateNoticeKind noticeKind)
            && TryString(element, "version", out string? version) && ProductVersion.TryParse(version, out ProductVersion noticeVersion)
            && TryOptionalInt(element, "code", out int? code)
            && TryString(element, "runningVersion", out string? running) && ProductVersion.TryParse(running, out ProductVersion runningVersion)
            && TryBool(element, "retryAtClose", out bool retry))
        {
            return new UpdateNotice(noticeKind, noticeVersion, code, runningVersion, retry);
        }

        logger.LogWarning("Состояние обновления: поле notice недопустимо и пропущено");
        return null;
    }

    private static bool TryFailure(JsonElement pending, out InstallFailure? failure)
    {
        failure = null;
        if (!pending.TryGetProperty("lastFailure", out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // Inside lastFailure, kind and at are required, code may be missing or null, and every
        // part must parse.
        if (element.ValueKind != JsonValueKind.Object
            || !TryString(element, "kind", out string? kind) || !UpdateNames.TryFailureKind(kind, out InstallFailureKind parsedKind)
            || !TryOptionalInt(element, "code", out int? code)
            || !TryString(element, "at", out string? at) || !UpdateJson.TryParseTime(at, out DateTimeOffset parsedAt))
        {
            return false;
        }

        failure = new InstallFailure(parsedKind, code, parsedAt);
        return true;
    }

    private static bool TryAttempts(JsonElement pending, out int attempts)
    {
        attempts = 0;
        // The absence check covers only a missing property. A JSON null fails the Number check
        // below.
        if (!pending.TryGetProperty("failedAttempts", out JsonElement element))
        {
            return true;
        }

        return element.ValueKind == JsonValueKind.Number
               && element.TryGetInt32(out attempts)
               && attempts is >= 0 and <= 2;
    }

    /// <summary>
    /// Missing or null gives true with no mode. A non-string value or an unknown name gives false.
    /// </summary>
    private static bool TryOptionalMode(JsonElement parent, out InstallMode? mode)
    {
        mode = null;
        if (!parent.TryGetProperty("installLaunchedMode", out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind == JsonValueKind.String && UpdateNames.TryMode(element.GetString(), out InstallMode parsed))
        {
            mode = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same rule as ReadTime, but the caller receives a failure flag instead of a silent null, so a
    /// bad installLaunchedAt drops the pending update.
    /// </summary>
    private static bool TryOptionalTime(JsonElement parent, string name, out DateTimeOffset? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind == JsonValueKind.String && UpdateJson.TryParseTime(element.GetString(), out DateTimeOffset time))
        {
            value = time;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The value must be an integer that fits in Int32. For example, 2147483648 or 1.5 makes the
    /// containing object invalid.
    /// </summary>
    private static bool TryOptionalInt(JsonElement parent, string name, out int? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int number))
        {
            value = number;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Необязательное строковое поле: отсутствие и <c>null</c> допустимы и дают <c>value == null</c>;
    /// значение другого типа недопустимо.
    /// </summary>
    private static bool TryOptionalString(JsonElement parent, string name, out string? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // For a String kind, GetString returns a non-null string, so this returns true. Any other
        // kind leaves value null, and the call reports failure.
        value = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        return value is not null;
    }

    private static bool TryBool(JsonElement parent, string name, out bool value)
    {
        value = false;
        if (!parent.TryGetProperty(name, out JsonElement element))
        {
            return true;
        }

        if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = element.GetBoolean();
            return true;
        }

        return false;
    }

    /// <summary>
    /// A required string: a missing property, a null or a non-string value all return false.
    /// </summary>
    private static bool TryString(JsonElement parent, string name, out string? value)
    {
        value = null;
        return parent.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.String
               && (value = element.GetString()) is not null;
    }

    /// <summary>
    /// A missing property, a non-number or a number that does not fit Int64 without a fraction all
    /// return false.
    /// </summary>
    private static bool TryLong(JsonElement parent, string name, out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt64(out value);
    }
}
