using System.Text.Json;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Core.Recording;

/// <summary>
/// Задание фоновой разметки собеседников для сохранённой сессии.
/// </summary>
/// <param name="Store">Хранилище, в которое пишется результат разметки.</param>
/// <param name="SessionId">Идентификатор сессии в хранилище.</param>
/// <param name="FilePath">Путь к файлу записи.</param>
/// <param name="HasRemoteSpeech">Есть ли речь на удалённом канале.</param>
/// <param name="ScanOverlaps">Искать ли наложения с репликами микрофонного канала.</param>
/// <param name="Channel">Размечаемый канал.</param>
/// <param name="HasMicSpeech">Есть ли речь на микрофонном канале.</param>
public sealed record DiarizationJob(
    SessionStore Store,
    long SessionId,
    string FilePath,
    bool HasRemoteSpeech = true,
    bool ScanOverlaps = false,
    AudioChannelKind Channel = AudioChannelKind.Loopback,
    bool HasMicSpeech = false);
