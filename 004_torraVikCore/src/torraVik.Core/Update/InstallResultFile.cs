/*
 * Reads and writes the install result as a format-1 JSON object. TryRead opens the file, rejects
 * anything over the size cap and reads it whole. Parse then checks the format and every field, and
 * returns null on the first missing, mistyped or unparsable value. Read errors are also reported
 * as null, so callers see one "no usable result" case. Write emits the same fields through a
 * buffer and UpdateJson.WriteAtomic. The msiExitCode/outcome pairing that Parse enforces in
 * TryExitCode must therefore hold when writing, or the file written cannot be read back.
 */
using System.IO;
using System.Text.Json;

namespace torraVik.Core.Update;

/// <summary>
/// Запись и разбор <c>install-result.json</c>: та же дисциплина «записан
/// целиком либо отсутствует» — временный файл и атомарная замена, формат №1 в обе стороны.
/// </summary>
public static class InstallResultFile
{
    /// <summary>Имя файла результата.</summary>
    public const string FileName = "install-result.json";

    /// <summary>Потолок размера входного файла — с запасом превосходит любой результат.</summary>
    private const long MaxFileSize = 64L * 1024;

    /// <summary>
    /// Читает и разбирает результат: <c>null</c>, когда файла нет, он недоступен или нечитаем —
    /// эти ситуации для продолжения равнозначны («установки не было»).
    /// </summary>
    public static InstallResult? TryRead(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        byte[] bytes;
        try
        {
            // FileShare.Read | FileShare.Delete lets other readers open the file and lets it be
            // deleted or replaced while this handle is open.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // The cap is checked before allocating, which also keeps the (int) cast below within
            // range; a 70,000-byte file returns null without being read.
            if (stream.Length > MaxFileSize)
            {
                return null;
            }

            bytes = new byte[(int)stream.Length];
            // If the file is shorter than Length by now, ReadExactly throws EndOfStreamException,
            // an IOException, which the catch below turns into null.
            stream.ReadExactly(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Нет файла, занят и прочие недоступности — равнозначны нечитаемому.
            return null;
        }

        return Parse(bytes);
    }

    /// <summary>Атомарная (временный + замена) запись результата в формате №1.</summary>
    public static void Write(string path, InstallResult result)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(result);

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, UpdateJson.WriteOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", InstallResult.CurrentFormat);
            writer.WriteString("targetVersion", result.TargetVersion.ToString());
            writer.WriteString("mode", UpdateNames.Of(result.Mode));
            writer.WriteString("outcome", UpdateNames.Of(result.Outcome));
            if (result.MsiExitCode is { } code)
            {
                writer.WriteNumber("msiExitCode", code);
            }
            else
            {
                // A missing code is written as explicit null; Parse accepts that for every outcome
                // except MsiexecExited.
                writer.WriteNull("msiExitCode");
            }

            writer.WriteString("startedAt", UpdateJson.FormatTime(result.StartedAt));
            writer.WriteString("finishedAt", UpdateJson.FormatTime(result.FinishedAt));
            writer.WriteEndObject();
        }

        UpdateJson.WriteAtomic(path, buffer.ToArray());
    }

    private static InstallResult? Parse(byte[] bytes)
    {
        JsonDocument document;
        try
        {
            // Only JsonException is turned into null here; any other exception from parsing
            // propagates to the caller.
            document = UpdateJson.Parse(bytes, UpdateJson.ReadOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        using (document)
        {
            var root = document.RootElement;
            // The format must be a JSON number that fits in an int and equals 1; "format": 2 or
            // the string "1" both yield null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var format)
                || format.ValueKind != JsonValueKind.Number
                || !format.TryGetInt32(out var number)
                || number != InstallResult.CurrentFormat)
            {
                return null;
            }

            // The chain stops at the first failure. Outcome is parsed before TryExitCode because
            // the exit-code rule depends on it.
            if (!TryString(root, "targetVersion", out var target)
                || !ProductVersion.TryParse(target, out var targetVersion)
                || !TryString(root, "mode", out var modeName)
                || !UpdateNames.TryMode(modeName, out var mode)
                || !TryString(root, "outcome", out var outcomeName)
                || !UpdateNames.TryOutcome(outcomeName, out var outcome)
                || !TryExitCode(root, outcome, out var msiExitCode)
                || !TryString(root, "startedAt", out var startedAtText)
                || !UpdateJson.TryParseTime(startedAtText, out var startedAt)
                || !TryString(root, "finishedAt", out var finishedAtText)
                || !UpdateJson.TryParseTime(finishedAtText, out var finishedAt))
            {
                return null;
            }

            return new InstallResult(
                targetVersion, mode, outcome, msiExitCode, startedAt, finishedAt);
        }
    }

    /// <summary>
    /// Код выхода — целое число либо <c>null</c> (или отсутствие поля); <c>null</c> недопустим
    /// только для успешного исхода.
    /// </summary>
    private static bool TryExitCode(JsonElement root, UpdaterOutcome outcome, out int? code)
    {
        code = null;
        if (!root.TryGetProperty("msiExitCode", out var element) || element.ValueKind == JsonValueKind.Null)
        {
            // An absent or null code is valid unless the outcome is MsiexecExited. For example,
            // MsiexecExited with "msiExitCode": null returns false, and the whole result becomes
            // null.
            return outcome != UpdaterOutcome.MsiexecExited;
        }

        // A fractional or out-of-range number, such as 1.5 or 3000000000, fails TryGetInt32 and
        // rejects the file rather than being coerced.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value))
        {
            code = value;
            return true;
        }

        return false;
    }

    /// <summary>Строка из корня; <c>false</c> при отсутствии и при любом ином типе.</summary>
    private static bool TryString(JsonElement parent, string name, out string? value)
    {
        value = null;
        // An empty string passes this check; rejecting it is left to the specific parser that
        // receives the value.
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString();
        return value is not null;
    }
}
