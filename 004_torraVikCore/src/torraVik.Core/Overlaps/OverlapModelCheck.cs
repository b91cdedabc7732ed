/*
 * Checks three model groups (voice separation, transcription and embedding) at the same time
 * through a verify delegate. It packs the outcome into a record that holds either all three
 * verified sets or the single report that failed. A failure is chosen in a fixed order
 * (separation, then transcription, then embedding), no matter which check finishes first. Describe
 * turns a failure into a user message, with a special text for separation.
 */
using System.Diagnostics;
using System.Globalization;
using torraVik.Core.Models;

namespace torraVik.Core.Overlaps;

/// <summary>Резолв моделей для обработки перекрытий: разделение голосов, транскрипция и эмбеддинг.</summary>
internal sealed record OverlapModelCheck(
    VerifiedModelSet? Transcription,
    VerifiedModelSet? Embedding,
    VerifiedModelSet? Separation,
    ModelVerificationReport? Failed,
    bool FailedIsSeparation,
    TimeSpan Duration)
{
    public bool IsOk => Failed is null;

    /// <summary>
    /// This is false when nothing failed; it is true only if the failed report has at least one
    /// Corrupted result.
    /// </summary>
    public bool IsCorrupted =>
        Failed?.Results.Any(result => result.Status == ModelCheckStatus.Corrupted) is true;

    /// <summary>
    /// Проверяет модели из каталога в папке <paramref name="modelsRoot"/>.
    /// </summary>
    public static Task<OverlapModelCheck> VerifyAsync(string? modelsRoot, CancellationToken cancellationToken)
    {
        // The public overload binds modelsRoot into the delegate, so the internal overload can be
        // driven by a substitute verifier.
        var verifier = new ModelVerifier();
        return VerifyAsync(
            (models, token) => verifier.VerifyAsync(modelsRoot, models, token),
            cancellationToken);
    }

    internal static async Task<OverlapModelCheck> VerifyAsync(
        Func<IReadOnlyList<ModelSpec>, CancellationToken, Task<ModelVerificationReport>> verify,
        CancellationToken cancellationToken)
    {
        // The timestamp is taken before any check starts, so Duration covers the whole wait,
        // including early returns.
        var started = Stopwatch.GetTimestamp();
        // A linked source lets the finally block stop the remaining checks without cancelling the
        // caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // All three checks start before the first await, so they run concurrently.
        var separationTask = verify(ModelCatalog.RequiredForOverlapProcessing, linked.Token);
        var transcriptionTask = verify(ModelCatalog.RequiredForTranscription, linked.Token);
        var embeddingTask = verify([ModelCatalog.CamPlusPlusZhEnAdvanced], linked.Token);
        try
        {
            // Separation is awaited first, so its failure wins even if transcription failed
            // sooner. Only this path sets FailedIsSeparation to true.
            var separation = await separationTask.ConfigureAwait(false);
            if (!separation.IsOk)
            {
                return new OverlapModelCheck(
                    null,
                    null,
                    null,
                    separation,
                    true,
                    Stopwatch.GetElapsedTime(started));
            }

            var transcription = await transcriptionTask.ConfigureAwait(false);
            if (!transcription.IsOk)
            {
                return new OverlapModelCheck(
                    null,
                    null,
                    null,
                    transcription,
                    false,
                    Stopwatch.GetElapsedTime(started));
            }

            var embedding = await embeddingTask.ConfigureAwait(false);
            var duration = Stopwatch.GetElapsedTime(started);
            return embedding.IsOk
                ? new OverlapModelCheck(
                    transcription.Models,
                    embedding.Models,
                    separation.Models,
                    null,
                    false,
                    duration)
                : new OverlapModelCheck(
                    null,
                    null,
                    null,
                    embedding,
                    false,
                    duration);
        }
        finally
        {
            // After an early return, cancel the checks still pending. Then await each one, so none
            // keeps running once the method returns. Their exceptions are swallowed so they cannot
            // replace the result.
            await linked.CancelAsync().ConfigureAwait(false);
            foreach (var task in new[]
                     {
                         separationTask,
                         transcriptionTask,
                         embeddingTask
                     })
            {
                try { await task.ConfigureAwait(false); }
                catch (Exception) { }
            }
        }
    }

    public string Describe()
    {
        // With no failure, Describe returns an empty string.
        if (Failed is null)
        {
            return string.Empty;
        }
        if (!FailedIsSeparation)
        {
            return Failed.ToUserMessage();
        }
        // The message uses the MossFormer2 catalog entry and the path of its first file under the
        // report's models root.
        var model = ModelCatalog.MossFormer2Ss16k;
        var path = Path.Combine(Failed.ModelsRoot, model.RelativeDirectory, model.Files[0].RelativePath);
        // Integer division drops the fraction. For example, files summing to 150_900_000 bytes
        // show as "150 МБ".
        var mb = string.Create(CultureInfo.InvariantCulture, $"{model.Files.Sum(static file => file.SizeBytes) / 1_000_000} МБ");
        return $"Модель разделения голосов MossFormer2_SS_16K (≈ {mb}) {(IsCorrupted ? "повреждена" : "не установлена")}: ожидается файл {path}. " +
               "Скачайте её на шаге 2 мастера первого запуска (флажок «Модель разделения голосов») или положите файл на это место.";
    }
}
