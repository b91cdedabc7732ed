using torraVik.Core.Models;

namespace torraVik.Network.Models;

/// <summary>Настраиваемые параметры загрузчика.</summary>
public sealed record ModelDownloadOptions
{
    public int Retries { get; init; } = 3;
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
    ];
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public int BufferBytes { get; init; } = 1_048_576; // 1 МиБ.
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    public double FreeSpaceMargin { get; init; } = 0.05;
}

/// <summary>Снимок состояния для интерфейса и командной строки.</summary>
/// <param name="State">Текущий этап.</param>
/// <param name="ReceivedBytes">Полученные байты.</param>
/// <param name="TotalBytes">Общий размер, когда известен.</param>
/// <param name="BytesPerSecond">Скорость загрузки.</param>
/// <param name="Remaining">Оценка оставшегося времени.</param>
/// <param name="CurrentModelId">Модель, которая сейчас загружается.</param>
/// <param name="CurrentFile">Файл внутри модели.</param>
/// <param name="Mirror">Текущее зеркало.</param>
public sealed record ModelDownloadProgress(
	ModelDownloadState State,
	long ReceivedBytes,
	long TotalBytes,
	double BytesPerSecond,
	TimeSpan? Remaining,
	string? CurrentModelId,
	string? CurrentFile,
	string? Mirror);
