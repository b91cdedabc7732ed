namespace torraVik.Core.Diarization;

/// <summary>Вычислитель голосовых отпечатков: по одному вектору на каждый срез входа.</summary>
public interface IUtteranceEmbedder : IAsyncDisposable
{
    /// <summary>Отпечатки срезов <paramref name="spans"/> буфера <paramref name="samples"/>, в их порядке.</summary>
    Task<IReadOnlyList<float[]>> EmbedAsync(
        float[] samples,
        IReadOnlyList<InputSpan> spans,
        CancellationToken cancellationToken);
}
