/*
 * Runs EchoCancellationFallback with a delegate whose result depends on whether echo cancellation
 * is requested, or on the try number. It checks when a failed try with echo cancellation is
 * retried without it, and that the policy is then switched off with a reason. It also checks that
 * the policy declines echo cancellation when the system lacks support.
 */
using System.Runtime.InteropServices;
using torraVik.Windows.Audio;

namespace torraVik.Tests.Windows.Audio;

public sealed class EchoCancellationFallbackTests
{
    private static readonly OpenResult Capturing = new(OpenStatus.Capturing, "Mic", "формат");

    [Fact]
    public async Task Rejected_echo_cancellation_is_retried_without_it_and_switched_off_with_a_reason()
    {
        var aec = EchoCancellationPolicy.Decide(requested: true, osSupported: true);
        var tries = new List<bool>();
        var failures = 0;

        // The try with AEC fails with NotSupportedException after the recorder was released; the
        // try without AEC captures. The failure callback runs once, for the rejected try.
        var outcome = await EchoCancellationFallback.RunAsync(
            aec,
            withAec =>
            {
                tries.Add(withAec);
                return Task.FromResult(withAec
                    ? RungOutcome.Failed(new NotSupportedException("нет AEC"), RecorderRelease.Released)
                    : RungOutcome.Done(Capturing));
            },
            _ => failures++);

        Assert.True(outcome.IsCapturing);
        Assert.Equal([true, false], tries);
        Assert.Equal(1, failures);
        Assert.False(aec.Attempt);
        Assert.Equal("устройство или драйвер не поддерживают эхоподавление", aec.UnavailableReason);
    }

    /// <summary>
    /// Each case fails the first try with the given HRESULT and release state, and succeeds
    /// afterwards. Two tries means a retry without AEC happened, and then Attempt ends false.
    /// </summary>
    [Theory]
    [InlineData(unchecked((int)0x88890004), true, false, 1)] // устройство пропало
    [InlineData(unchecked((int)0x80070057), true, false, 1)] // опора, которую выбирала Windows
    [InlineData(unchecked((int)0x80070057), true, true, 2)] // своя опора недоступна
    [InlineData(unchecked((int)0x8889000A), false, true, 1)] // рекордер не освобождён
    public async Task Retries_without_echo_cancellation_only_when_that_can_help(int hresult, bool released, bool hasReference, int expectedTries)
    {
        var aec = EchoCancellationPolicy.Decide(requested: true, osSupported: true);
        var tries = 0;

        await EchoCancellationFallback.RunAsync(
            aec,
            _ => Task.FromResult(++tries == 1 ? RungOutcome.Failed(new COMException("сбой", hresult), released ? RecorderRelease.Released : RecorderRelease.GuardRunning) : RungOutcome.Done(Capturing)),
            _ => { },
            hasReference);

        Assert.Equal(expectedTries, tries);
        // Attempt stays true exactly when no retry was made.
        Assert.Equal(expectedTries == 1, aec.Attempt);
    }

    [Fact]
    public void Echo_cancellation_is_not_attempted_before_Windows_11_and_says_why()
    {
        var aec = EchoCancellationPolicy.Decide(requested: true, osSupported: false);
        Assert.False(aec.Attempt);
        Assert.Contains("Windows 11", aec.UnavailableReason);
        // When AEC is not requested there is no reason at all.
        Assert.Null(EchoCancellationPolicy.Decide(requested: false, osSupported: true).UnavailableReason);
    }
}
