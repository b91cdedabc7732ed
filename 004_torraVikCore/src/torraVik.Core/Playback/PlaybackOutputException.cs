namespace torraVik.Core.Playback;

/// <summary>Сбой вывода звука с причиной, понятной плееру.</summary>
public sealed class PlaybackOutputException : Exception
{
    public PlaybackOutputException(PlaybackProblem problem, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Problem = problem;
    }

    /// <summary>Причина сбоя.</summary>
    public PlaybackProblem Problem { get; }
}
