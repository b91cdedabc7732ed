/*
 * Creates capture sources for a microphone chosen by name and for the loopback of process 4242. It
 * checks their channel order, live timing and descriptions. Releasing them must report no dispose
 * failures or leaks and must not call the wait callback.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Windows.Audio;
using torraVik.Windows.Recording;

namespace torraVik.Tests.Windows.Audio;

public sealed class CaptureSourcesTests
{
    [Fact]
    public async Task Creates_the_microphone_and_system_sound_sources_describes_them_and_releases_them_with_an_empty_report()
    {
        var setup = new CaptureSetup
        {
            Microphone = DeviceSelector.Parse("USB Mic"),
            LoopbackProcessId = 4242,
            LoopbackProcessDescription = "Созвон (PID 4242)",
        };
        var sources = CaptureSources.Create(setup, TimeProvider.System, NullLoggerFactory.Instance);

        Assert.Equal([AudioChannelKind.Microphone, AudioChannelKind.Loopback], sources.Sources.Select(source => source.Channel));
        Assert.All(sources.Sources, source => Assert.Equal(AudioSourceTiming.Live, source.Timing));

        // Перечня устройств здесь нет (WASAPI — только Windows): подпись берётся из селектора.
        var described = await sources.DescribeAsync(CancellationToken.None);
        Assert.Equal("Созвон (PID 4242)", described[AudioChannelKind.Loopback]);
        // On Windows the microphone label can come from the device list, so the selector text is
        // asserted only off Windows.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal("USB Mic", described[AudioChannelKind.Microphone]);
        }

        var waited = false;
        // The callback sets waited; its staying false shows release completed without invoking it.
        var report = await sources.ReleaseAsync(() => waited = true);
        Assert.Empty(report.DisposeFailures);
        Assert.Empty(report.Leaks);
        Assert.False(waited);
    }
}
