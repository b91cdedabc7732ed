using torraVik.Core.Audio;
using torraVik.Core.Models;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Core.Recording;

/// <summary>
/// Решение о разметке собеседников для одного прогона записи: включается ли захват
/// удалённого канала для разметки и какими проверенными моделями.
/// </summary>
public sealed class DiarizationPlan
{
    /// <summary>
    /// Plans are built only through Without and PrepareAsync.
    /// </summary>
    internal DiarizationPlan(
        DiarizationMode mode,
        VerifiedModelSet? models,
        TimeSpan verifyDuration,
        DiarizationSettings settings,
        PipelineWarning? warning = null) {
        Mode = mode;
        Models = models;
        VerifyDuration = verifyDuration;
        Settings = settings;
        Warning = warning;
    }

    /// <summary>
    /// Capture is set only by PrepareAsync, after verification passed and every model path proved
    /// encodable.
    /// </summary>
    public DiarizationMode Mode { get; }

    /// <summary>Проверенный набор моделей разметки; null, если разметки не будет.</summary>
    public VerifiedModelSet? Models { get; }

    /// <summary>Время, затраченное на проверку моделей.</summary>
    public TimeSpan VerifyDuration { get; }

    public DiarizationSettings Settings { get; }

    /// <summary>Причина, по которой разметка недоступна.</summary>
    public PipelineWarning? Warning { get; }

    /// <summary>Захватывается ли аудио удалённого канала для разметки.</summary>
    public bool CapturesAudio => Mode == DiarizationMode.Capture;

    /// <summary>
    /// Разметка возможна только для удалённого канала и только если она не выключена.
    /// </summary>
    public static bool MayCapture(DiarizationSettings settings, bool remoteChannel)
        => remoteChannel && !settings.Disabled;

    /// <summary>План без захвата аудио для разметки.</summary>
    public static DiarizationPlan Without(DiarizationSettings settings, bool remoteChannel)
        => new(remoteChannel ? DiarizationMode.Disabled : DiarizationMode.None, null, TimeSpan.Zero, settings, null);

    /// <summary>
    /// Проверяет модели разметки и возвращает план: захват с проверенными моделями
    /// либо недоступность разметки с предупреждением.
    /// </summary>
    public static async Task<DiarizationPlan> PrepareAsync(
        DiarizationSettings settings,
        bool remoteChannel,
        string modelsRoot,
        CancellationToken cancellationToken) {
        // This returns before model verification, with zero duration. Without gives Disabled on a
        // remote channel and None otherwise.
        if (!MayCapture(settings, remoteChannel)) {
            return Without(settings, remoteChannel);
        }

        var report = await new ModelVerifier()
            .VerifyAsync(modelsRoot, ModelCatalog.RequiredForDiarization, cancellationToken)
            .ConfigureAwait(false);
        // GetFilePath runs only after the report is OK. Either the encoding text or the report's
        // message becomes the warning suffix, so a failed check never yields Capture.
        var problem = report.IsOk ? EncodingProblem(report.Models) : report.ToUserMessage();
        if (problem is not null) {
            var warning = new PipelineWarning(
                TimeSpan.Zero,
                PipelineWarningCode.DiarizationUnavailable,
                null,
                "Разметка собеседников недоступна, реплики получат метку «Собеседник». " + problem);
            // Models stays null but the measured verification time is kept, so a failed check
            // still reports its duration.
            return new DiarizationPlan(DiarizationMode.ModelsUnavailable, null, report.Duration, settings, warning);
        }

        return new DiarizationPlan(DiarizationMode.Capture, report.Models, report.Duration, settings, null);
    }

    /// <summary>
    /// Проверяет, что пути ко всем файлам моделей разметки можно передать нативному коду.
    /// Возвращает текст проблемы или null.
    /// </summary>
    public static string? EncodingProblem(VerifiedModelSet models) {
        try {
            foreach (var model in ModelCatalog.RequiredForDiarization) {
                foreach (var file in model.Files) {
                    // The first incompatible path throws and ends the scan, so only that path's
                    // message is returned.
                    NativePathEncoding.EnsureCompatible(models.GetFilePath(model, file.RelativePath));
                }
            }

            return null;
        } catch (ModelPathEncodingException e) {
            return e.Message;
        }
    }
}
