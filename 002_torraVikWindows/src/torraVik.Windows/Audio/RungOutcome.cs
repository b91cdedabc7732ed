/*
 * Outcome of one capture attempt: a result or an error, plus the recorder's release state; Done
 * always counts as released.
 */
namespace torraVik.Windows.Audio;

internal readonly record struct RungOutcome(OpenResult? Result, Exception? Error, RecorderRelease Release)
{
    public static RungOutcome Done(OpenResult result) => new(result, null, RecorderRelease.Released);

    public static RungOutcome Failed(Exception error, RecorderRelease release) => new(null, error, release);

    public bool IsCapturing => Result is { Status: OpenStatus.Capturing };
}
