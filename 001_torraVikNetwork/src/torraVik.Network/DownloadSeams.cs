using torraVik.Core.Models;

namespace torraVik.Network;

/// <summary>
/// Точки подмены для загрузки: свободное место на диске, открытие частичного файла, доступность сети.
/// Тесты подменяют их; в эксплуатации работают реальные реализации.
/// </summary>
internal sealed class DownloadSeams
{
    /// <summary>Свободные байты на диске. По умолчанию - реальный замер через ModelFileStore.</summary>
    public Func<string, long?> FreeBytes { get; init; } = root => new ModelFileStore(root).FreeBytes();

    /// <summary>Открытие частичного файла на запись (асинхронно, <see cref="FileOptions.Asynchronous"/>).</summary>
    public Func<string, FileMode, Stream> OpenPart { get; init; } = (path, mode) =>
        new FileStream(path, mode, FileAccess.Write, FileShare.Read, bufferSize: 1, FileOptions.Asynchronous);

    /// <summary>Доступность сети. По умолчанию - true.</summary>
    public Func<bool> NetworkAvailable { get; init; } = () => true;

    /// <summary>
    /// Shared instance with the real implementations. The properties are init-only, so it cannot be
    /// altered; tests create their own instance with overrides instead.
    /// </summary>
    public static DownloadSeams Default { get; } = new();
}
