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
    [property: JsonPropertyName("size")] long Size);

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(PartState))]
internal sealed partial class PartStateJsonContext : JsonSerializerContext
{
}
