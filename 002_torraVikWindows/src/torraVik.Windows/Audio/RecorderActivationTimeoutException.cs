namespace torraVik.Windows.Audio;

/// <summary>
/// Истекло время ожидания запуска захвата.
/// </summary>
internal sealed class RecorderActivationTimeoutException : TimeoutException
{
    /// <summary>
    /// A distinct type lets a catch separate a capture start timeout from other timeouts.
    /// </summary>
    public RecorderActivationTimeoutException(string message)
        : base(message)
    {
    }
}
