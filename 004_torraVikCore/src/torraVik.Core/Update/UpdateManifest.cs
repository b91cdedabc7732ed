/*
 * Turns a manifest payload into an UpdateManifest and reports the first failed check as a
 * ManifestRejection instead of throwing. TryParse checks the root fields in order: format,
 * product, publication time and the channels object. It then hands each known channel to
 * TryParseRelease, which chains the version, time, EULA, notes and files checks. TryFiles and
 * TryParseFile validate each file entry. A failure at any depth bubbles up as false and rejects
 * the whole manifest. The records then offer lookups by channel, by MSI culture and by notes
 * language.
 */
using System.Text;
using System.Text.Json;

namespace torraVik.Core.Update;

/// <summary>
/// Файл поставки в выпуске: установщик MSI (имеет язык) или переносимый пакет без языка.
/// <paramref name="Size"/> — размер файла в байтах, <paramref name="Sha256"/> — хеш SHA-256 файла;
/// <paramref name="InstalledSize"/> — байт на диске после установки (для MSI из манифеста)
/// или 0, если размер неизвестен.
/// </summary>
public sealed record UpdateFile(
    UpdateFileKind Kind,
    string? Culture,
    string Name,
    long Size,
    string Sha256,
    long InstalledSize);

/// <summary>
/// Выпуск канала: версия, дата публикации, версия лицензионного соглашения (необязательна),
/// необязательные примечания на русском и английском и файлы поставки.
/// </summary>
public sealed record UpdateRelease(
    UpdateChannel Channel,
    ProductVersion Version,
    DateTimeOffset Published,
    string? EulaVersion,
    string? NotesRu,
    string? NotesEn,
    IReadOnlyList<UpdateFile> Files)
{
    /// <summary>
    /// Culture is compared ordinally, so "ru-ru" does not find a "ru-RU" installer. For parsed
    /// manifests at most one MSI can match, because TryFiles rejects a repeated kind and culture
    /// pair.
    /// </summary>
    public UpdateFile? MsiFor(string culture) =>
        Files.FirstOrDefault(file => file.Kind == UpdateFileKind.Msi && string.Equals(file.Culture, culture, StringComparison.Ordinal));

    /// <summary>Примечания для языка: русский — <see cref="NotesRu"/>, остальные — <see cref="NotesEn"/>;
    /// при отсутствии примечаний на этом языке — другой язык. Может быть null (примечаний нет).</summary>
    public string? NotesFor(System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Only the language part of the culture counts: "ru-RU" gives NotesRu, falling back to
        // NotesEn. "de-DE" gives NotesEn, falling back to NotesRu.
        return culture.TwoLetterISOLanguageName == "ru" ? NotesRu ?? NotesEn : NotesEn ?? NotesRu;
    }
}

/// <summary>Разобранный манифест: время публикации и выпуски каналов
/// (<see cref="For"/> выбирает выпуск нужного канала).</summary>
public sealed record UpdateManifest(DateTimeOffset Published, IReadOnlyList<UpdateRelease> Releases)
{
    /// <summary>
    /// Returns null when the manifest carried no release for that channel.
    /// </summary>
    public UpdateRelease? For(UpdateChannel channel) => Releases.FirstOrDefault(release => release.Channel == channel);
}

/// <summary>Разбор полезной нагрузки манифеста: формат, продукт, время,
/// выпуски каналов, состав файлов. Результат — <see cref="ManifestRejection"/>: сбой текста
/// или состава, не сбой подписи.</summary>
internal static class UpdateManifestPayload
{
    /// <summary>
    /// Caps the raw array length, so entries of unknown kind also count toward the eight.
    /// </summary>
    private const int MaxFiles = 8;
    private const long MaxFileSize = int.MaxValue;
    /// <summary>
    /// Installed size may reach uint.MaxValue, while the download size is capped at int.MaxValue.
    /// </summary>
    private const long MaxInstalledSize = uint.MaxValue;

    public static ManifestRejection TryParse(byte[] payload, out UpdateManifest? manifest)
    {
        // Cleared first so that every rejection path leaves the out value null.
        manifest = null;
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(payload, UpdateJson.ReadOptions);
        }
        catch (JsonException)
        {
            // Only malformed JSON is mapped here; every later failure is classified by the checks
            // below.
            return ManifestRejection.BadPayload;
        }
        // The document is disposed on every return path. The records built inside hold strings
        // taken from it, not elements.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !TryString(root, "format", out var format))
            {
                return ManifestRejection.BadPayload;
            }
            // Format is tested before product, so a newer format is reported as UnsupportedFormat
            // even if the rest differs.
            if (format != "torravik-update/1")
            {
                return ManifestRejection.UnsupportedFormat;
            }
            if (!TryString(root, "product", out var product))
            {
                return ManifestRejection.BadPayload;
            }
            if (product != "torraVik")
            {
                return ManifestRejection.WrongProduct;
            }
            if (!TryTime(root, "published", out var published)
                || !root.TryGetProperty("channels", out var channels)
                || channels.ValueKind != JsonValueKind.Object)
            {
                return ManifestRejection.BadPayload;
            }
            var releases = new List<UpdateRelease>();
            // The fixed beta-then-stable order sets the order of Releases. Other channel names are
            // ignored, but a known channel that fails to parse rejects the whole manifest.
            foreach (var (name, channel) in new (string Name, UpdateChannel Channel)[]
                     { ("beta", UpdateChannel.Beta), ("stable", UpdateChannel.Stable) })
            {
                if (!channels.TryGetProperty(name, out var object_))
                {
                    continue;
                }
                if (!TryParseRelease(object_, channel, published, out var release))
                {
                    return ManifestRejection.BadPayload;
                }
                releases.Add(release!);
            }
            // A channels object that has neither known channel counts as a bad payload.
            if (releases.Count == 0)
            {
                return ManifestRejection.BadPayload;
            }
            manifest = new UpdateManifest(published, releases);
            return ManifestRejection.None;
        }
    }

    private static bool TryParseRelease(JsonElement element, UpdateChannel channel, DateTimeOffset manifestPublished, out UpdateRelease? release)
    {
        release = null;
        // A release may not postdate the manifest. With the manifest at 10:00, a release at 10:00
        // passes and one at 10:01 fails.
        if (element.ValueKind != JsonValueKind.Object
            || !TryString(element, "version", out var version)
            || !ProductVersion.TryParse(version, out var productVersion)
            || !TryTime(element, "published", out var published) || published > manifestPublished
            || !TryEulaVersion(element, out var eula)
            || !TryNotes(element, out var notesRu, out var notesEn)
            || !TryFiles(element, out var files))
        {
            return false;
        }
        release = new UpdateRelease(channel, productVersion!, published, eula, notesRu, notesEn, files!);
        return true;
    }

    /// <summary>Версия лицензионного соглашения: необязательное поле; заданное значение
    /// должно пройти проверку LicenseRules.IsValidEulaVersion.</summary>
    private static bool TryEulaVersion(JsonElement parent, out string? eula)
    {
        eula = null;
        // An absent or null field is accepted with a null version. A non-string value reaches
        // IsValidEulaVersion as null, which decides the result.
        if (!parent.TryGetProperty("eulaVersion", out var node) || node.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        eula = node.ValueKind == JsonValueKind.String ? node.GetString() : null;
        return Settings.LicenseRules.IsValidEulaVersion(eula);
    }

    /// <summary>Необязательные примечания (ru/en): каждый язык — строка не длиннее 4000 символов;
    /// управляющие символы, кроме \n, удаляются; пустой результат — null.</summary>
    private static bool TryNotes(JsonElement parent, out string? ru, out string? en)
    {
        ru = null;
        en = null;
        if (!parent.TryGetProperty("notes", out var notes) || notes.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // Notes must be an object when present. A failing "ru" entry short-circuits before "en" is
        // read.
        return notes.ValueKind == JsonValueKind.Object
               && TryNote(notes, "ru", out ru) && TryNote(notes, "en", out en);
    }

    private static bool TryNote(JsonElement notes, string name, out string? text)
    {
        text = null;
        if (!notes.TryGetProperty(name, out var node) || node.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        var value = node.ValueKind == JsonValueKind.String ? node.GetString() : null;
        // The 4000 limit applies to the raw text before stripping, so a 4001-character string is
        // rejected even if it is mostly control characters.
        if (value is null || value.Length > 4000)
        {
            return false;
        }
        var cleaned = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Only line feeds survive among control characters: "a\r\nb\t" becomes "a\nb".
            if (ch == '\n' || !char.IsControl(ch))
            {
                cleaned.Append(ch);
            }
        }
        // Text made only of stripped characters, such as "\r\t", ends up the same as absent notes.
        text = cleaned.Length == 0 ? null : cleaned.ToString();
        return true;
    }


    /// <summary>Файлы выпуска: массив из 1–8 объектов. Файлы неизвестного вида пропускаются;
    /// пара «вид + язык» не повторяется.
    /// </summary>
    private static bool TryFiles(JsonElement parent, out List<UpdateFile>? files)
    {
        files = new List<UpdateFile>();
        // Length is checked on the raw array. Nine entries fail even if some would be skipped, and
        // an array of only unknown kinds passes with an empty list.
        if (!parent.TryGetProperty("files", out var fileList) || fileList.ValueKind != JsonValueKind.Array
            || fileList.GetArrayLength() < 1 || fileList.GetArrayLength() > MaxFiles)
        {
            return false;
        }
        foreach (var item in fileList.EnumerateArray())
        {
            // Even entries that will be skipped must be objects with a string kind.
            if (item.ValueKind != JsonValueKind.Object || !TryString(item, "kind", out var kindText))
            {
                return false;
            }
            if (kindText is not ("msi" or "portable"))
            {
                continue;
            }
            var kind = kindText == "msi" ? UpdateFileKind.Msi : UpdateFileKind.Portable;
            // Portable files have a null culture, so a second portable entry is a duplicate. MSI
            // files in ru-RU and en-US can coexist.
            if (!TryParseFile(item, kind, out var file) || files.Any(other => other.Kind == file!.Kind && other.Culture == file.Culture))
            {
                return false;
            }
            files.Add(file!);
        }
        return true;
    }

    private static bool TryParseFile(JsonElement item, UpdateFileKind kind, out UpdateFile? file)
    {
        file = null;
        string? culture = null;
        if (kind == UpdateFileKind.Msi)
        {
            // The culture must match exactly and is case-sensitive. Only these two cultures are
            // accepted.
            if (!TryString(item, "culture", out culture) || culture is not ("ru-RU" or "en-US"))
            {
                return false;
            }
        }
        else if (item.TryGetProperty("culture", out var cultureNode) && cultureNode.ValueKind != JsonValueKind.Null)
        {
            return false;
        }
        // Stays 0 for portable files, since only MSI entries read installedSize.
        long installedSize = 0;
        // A zero-byte file is rejected. The valid size range is 1 to int.MaxValue.
        if (!TryString(item, "name", out var name) || !UpdateJson.IsValidFileName(name)
            || !TryLong(item, "size", out var size) || size is < 1 or > MaxFileSize
            || !TryString(item, "sha256", out var sha256) || !UpdateJson.IsValidSha256(sha256)
            || kind == UpdateFileKind.Msi && !TryInstalledSize(item, out installedSize))
        {
            return false;
        }
        file = new UpdateFile(kind, culture, name!, size, sha256!, installedSize);
        return true;
    }

    /// <summary>Необязательный размер после установки (байт на диске): отсутствие или null — 0;
    /// иначе целое число от 0 до <see cref="MaxInstalledSize"/>.</summary>
    private static bool TryInstalledSize(JsonElement item, out long installedSize)
    {
        installedSize = 0;
        if (!item.TryGetProperty("installedSize", out var node) || node.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // A present value must be a JSON integer. A string like "100" or a negative number is
        // rejected, unlike an absent field.
        return TryLong(node, out installedSize) && installedSize is >= 0 and <= MaxInstalledSize;
    }


    /// <summary>Строковое свойство объекта; отсутствующее или нестроковое — false.</summary>
    private static bool TryString(JsonElement parent, string name, out string? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        value = node.GetString();
        // Reports success only for a non-null string, so callers can rely on the value after true.
        return value is not null;
    }

    private static bool TryLong(JsonElement parent, string name, out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out var node) && TryLong(node, out value);
    }

    private static bool TryLong(JsonElement element, out long value)
    {
        value = 0;
        // Fails for fractional numbers such as 1.5 and for integers outside the long range.
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out value);
    }

    /// <summary>Момент времени из строкового свойства (<see cref="UpdateJson.TryParseTime"/>).</summary>
    private static bool TryTime(JsonElement parent, string name, out DateTimeOffset value)
    {
        value = default;
        // The time must be a JSON string; its format is decided by UpdateJson.TryParseTime.
        return TryString(parent, name, out var text) && UpdateJson.TryParseTime(text, out value);
    }
}
