using System.Text.Json;

using torraVik.Core.Output;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Core.Recording;

/// <summary>
/// Параметры одного прогона записи звонка.
/// </summary>
public sealed record CallRecordingOptions
{
    /// <summary>
    /// Сведения о сессии, обязательный параметр.
    /// </summary>
    public required SessionInfo Info { get; init; }

    /// <summary>Хранилище сессии.</summary>
    public SessionStore? Store { get; init; }

    /// <summary>
    /// Whether the call audio is saved. The default is the shared AudioRetention.Stored, a fixed
    /// value that ignores StoreSettings.SaveAudio. To honour the run's flags and the store setting,
    /// set this from AudioRetention.Choose, where a forced not-store wins over both a forced store
    /// and the setting.
    /// </summary>
    public AudioRetention Audio { get; init; } = AudioRetention.Stored;

    /// <summary>
    /// Режим разметки собеседников.
    /// </summary>
    public DiarizationMode Diarization { get; init; } = DiarizationMode.Capture;

    /// <summary>
    /// Раскладывать ли голос микрофона (локального участника) по спикерам.
    /// По умолчанию выключено.
    /// </summary>
    public bool MicDiarization { get; init; } = false;

    /// <summary>
    /// Имя говорящего для микрофонного канала.
    /// </summary>
    public string? MicrophoneSpeakerName { get; init; }

    /// <summary>
    /// Каталог записей.
    /// </summary>
    public string OutputRoot { get; init; } = "";

    /// <summary>
    /// Сохранять ли промежуточное аудио.
    /// </summary>
    public bool AudioDump { get; init; }

    /// <summary>
    /// Предупреждения, известные ещё до начала записи.
    /// </summary>
    public IReadOnlyList<PipelineWarning> StartupWarnings { get; init; } = [];

    /// <summary>
    /// Параметры распознавания.
    /// </summary>
    public TranscriptionSessionOptions Pipeline { get; init; } = new();

    /// <summary>
    /// Обёртка на время работы с рабочим аудио.
    /// </summary>
    public Func<string?, Action?, IDisposable>? GuardWorkAudio { get; init; }
}
