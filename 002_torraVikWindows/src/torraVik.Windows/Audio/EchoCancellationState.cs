/*
 * Mutable AEC flag plus the reason it is off, created by EchoCancellationPolicy.Decide; only
 * Disable changes it, and only from on to off.
 */
namespace torraVik.Windows.Audio;

internal sealed class EchoCancellationState
{
    public EchoCancellationState(bool attempt, string? unavailableReason)
    {
        Attempt = attempt;
        UnavailableReason = unavailableReason;
    }

    public bool Attempt { get; private set; }

    public string? UnavailableReason { get; private set; }

    public void Disable(string reason)
    {
        Attempt = false;
        UnavailableReason = reason;
    }
}
