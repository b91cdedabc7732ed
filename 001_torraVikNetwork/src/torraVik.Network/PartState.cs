/*
 * Persists the resume state of a partial download as compact JSON through a source-generated
 * serializer context. TryRead returns a record only when the file exists, parses, has version 1
 * and carries both a url and a mirror. Otherwise it returns null. TryWrite writes a temporary file
 * and then moves it over the target. Both methods report I/O and access failures through their
 * return value instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace torraVik.Network;

/// <summary>断点续传状态，序列化为紧凑 JSON。</summary>
internal sealed record PartState(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("mirror")] string Mirror,
    [property: JsonPropertyName("etag")] string? ETag,
    [property: JsonPropertyName("lastModified")] string? LastModified,
    [property: JsonPropertyName("received")] long Received,
    [property: JsonPropertyName("size")] long Size)
{
    /// <summary>Читает состояние докачки; отсутствующий, повреждённый или чужой версии файл даёт null.</summary>
    public static PartState? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var state = JsonSerializer.Deserialize(File.ReadAllBytes(path), PartStateJsonContext.Default.PartState);
            // The deserializer can leave Url or Mirror null when the JSON lacks them, even though
            // they are declared non-nullable. Any version other than 1 is rejected, so the
            // download starts fresh.
            return state is { Version: 1, Url: not null, Mirror: not null } ? state : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Сохраняет состояние через временный файл и перенос, чтобы обрыв не оставил половину JSON.
    /// Сбой записи не мешает загрузке: без состояния докачка просто начнётся заново.
    /// </summary>
    public bool TryWrite(string path)
    {
        // The temporary file sits beside the target, so the move stays within one directory.
        var temporary = path + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this, PartStateJsonContext.Default.PartState));
            // overwrite: true replaces the previous state. Without it, every save after the first
            // would throw IOException and return false.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            try
            {
                // This removes a leftover temporary file. A failure here is swallowed, so the
                // caller still gets false.
                File.Delete(temporary);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }
            return false;
        }
    }
}

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(PartState))]
internal sealed partial class PartStateJsonContext : JsonSerializerContext
{
}
