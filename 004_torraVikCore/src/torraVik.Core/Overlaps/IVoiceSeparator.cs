namespace torraVik.Core.Overlaps;

/// <summary>Разделитель наложенной речи: два голоса из смеси 16 кГц.</summary>
public interface IVoiceSeparator : IAsyncDisposable
{
    /// <summary>Разделяет смесь <paramref name="mix"/> на два голоса той же длины.</summary>
    Task<VoiceSeparation> SeparateAsync(float[] mix, CancellationToken cancellationToken);
}
