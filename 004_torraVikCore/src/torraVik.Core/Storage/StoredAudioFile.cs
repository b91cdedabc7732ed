using torraVik.Core.Audio;

namespace torraVik.Core.Storage;

/// <summary>
/// Фактическое состояние одного сохранённого аудиофайла после проверки диска.
/// </summary>
/// <param name="State">Файл записан целиком. По умолчанию — для команд, считающих размер файла напрямую, без журнала.</param>
/// <param name="FailedAt">Смещение внутри созвона, на котором запись прервалась. Только у неполной записи.</param>
public sealed record StoredAudioFile(
    AudioChannelKind Channel,
    string RelativePath,
    string FullPath,
    string Format,
    long? Bytes,
    TimeSpan? Duration,
    bool Exists,
    StoredAudioState State = StoredAudioState.Complete,
    TimeSpan? FailedAt = null);
