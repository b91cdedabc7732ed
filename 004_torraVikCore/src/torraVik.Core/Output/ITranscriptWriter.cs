using torraVik.Core.Transcription;

namespace torraVik.Core.Output;

/// <summary>Запись событий транскрипта в файл одного формата.</summary>
public interface ITranscriptWriter : IAsyncDisposable
{
    /// <summary>Дописывает событие; неизвестные виды событий пропускаются.</summary>
    ValueTask WriteAsync(TranscriptEvent transcriptEvent, CancellationToken cancellationToken);
}
