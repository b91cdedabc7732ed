using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace torraVik.Core.Update;

/// <summary>
/// Общие правила JSON-файлов обновления (манифест, состояние, план и результат установки):
/// строгий разбор, формат времени, допустимые имена файлов и хэши, атомарная запись.
/// </summary>
public static class UpdateJson
{
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    private static readonly string[] TimeFormats =
    [
        "yyyy-MM-dd'T'HH:mm:ss'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:sszzz",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
    ];

    /// <summary>Строгий разбор: без комментариев и висячих запятых, вложенность не глубже 32.</summary>
    public static JsonDocumentOptions ReadOptions { get; } = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 32,
    };

    /// <summary>Запись с отступами; кириллица пишется как есть.</summary>
    public static JsonWriterOptions WriteOptions { get; } = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Разбирает UTF-8 (метка порядка байтов допускается).</summary>
    /// <exception cref="JsonException">Данные не JSON.</exception>
    public static JsonDocument Parse(byte[] utf8, JsonDocumentOptions options)
    {
        ArgumentNullException.ThrowIfNull(utf8);
        ReadOnlyMemory<byte> json = utf8;
        if (json.Span.StartsWith(Utf8Bom))
        {
            json = json[Utf8Bom.Length..];
        }

        return JsonDocument.Parse(json, options);
    }

    /// <summary>Время в UTC: <c>2026-10-01T12:00:00Z</c>, доли секунды — только ненулевые.</summary>
    public static string FormatTime(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);

    /// <summary>Время RFC 3339 с явным смещением (<c>Z</c> или <c>±чч:мм</c>); результат — в UTC.</summary>
    public static bool TryParseTime(string? text, out DateTimeOffset time)
    {
        time = default;
        if (string.IsNullOrEmpty(text)
            || !DateTimeOffset.TryParseExact(
                text,
                TimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsed))
        {
            return false;
        }

        time = parsed.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Имя файла выпуска: 1–128 символов из латиницы, цифр, «.», «-», «_» и «+», начинается с буквы или
    /// цифры, без «..» и без точки в конце — такое имя не выводит за пределы папки ни на одной системе.
    /// </summary>
    public static bool IsValidFileName(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 128 || !char.IsAsciiLetterOrDigit(name[0])
            || name[^1] == '.' || name.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (char c in name)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('.' or '-' or '_' or '+'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>SHA-256 в виде 64 строчных шестнадцатеричных цифр.</summary>
    public static bool IsValidSha256(string? hash)
    {
        if (hash is not { Length: 64 })
        {
            return false;
        }

        foreach (char c in hash)
        {
            if (!char.IsAsciiHexDigitLower(c) && !char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Записывает файл атомарно: данные уходят во временный файл рядом, сбрасываются на диск и
    /// заменяют прежний файл одним переименованием.
    /// </summary>
    public static void WriteAtomic(string path, byte[] content)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);
        string temporary = TemporaryPath(path);
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }

    /// <summary>Асинхронная <see cref="WriteAtomic"/>.</summary>
    public static async Task WriteAtomicAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);
        string temporary = TemporaryPath(path);
        try
        {
            var stream = new FileStream(
                temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                stream.Flush(true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }

    private static string TemporaryPath(string path) => path + ".tmp";

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Остаток временного файла перезапишется следующей записью.
        }
    }
}
