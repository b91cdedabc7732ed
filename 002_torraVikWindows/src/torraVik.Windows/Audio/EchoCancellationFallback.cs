/*
 * Runs one capture attempt with echo cancellation when the shared state allows it. If that attempt
 * fails, the recorder was released and the policy allows a retry, it reports the error and repeats
 * the attempt without echo cancellation. The state is then switched off for later calls if the
 * plain attempt captures or the failure was a definite AEC rejection.
 */
using torraVik.Core.Audio.Capture;

namespace torraVik.Windows.Audio;

internal static class EchoCancellationFallback
{
    public static async Task<RungOutcome> RunAsync(
        EchoCancellationState aec,
        Func<bool, Task<RungOutcome>> tryRung,
        Action<Exception> onAecFailed,
        bool hasReference = false)
    {
        ArgumentNullException.ThrowIfNull(aec);
        ArgumentNullException.ThrowIfNull(tryRung);
        ArgumentNullException.ThrowIfNull(onAecFailed);

        var withAec = aec.Attempt;
        var outcome = await tryRung(withAec).ConfigureAwait(false);
        // Any outcome is returned unchanged unless AEC was tried, an error came back and the
        // recorder was released.
        if (!withAec || outcome.Error is null || outcome.Release != RecorderRelease.Released)
        {
            return outcome;
        }

        var aecError = outcome.Error;
        var kind = CaptureFailure.Classify(aecError);
        if (!EchoCancellationPolicy.ShouldRetryWithoutAec(kind, hasReference))
        {
            return outcome;
        }

        onAecFailed(aecError);
        var plain = await tryRung(false).ConfigureAwait(false);
        if (plain.IsCapturing || EchoCancellationPolicy.IsDefinitelyAec(kind))
        {
            aec.Disable(EchoCancellationPolicy.DescribeFailure(aecError));
        }

        return plain;
    }
}
