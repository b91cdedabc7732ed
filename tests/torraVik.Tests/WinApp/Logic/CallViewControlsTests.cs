/*
 * Checks the pure rules behind the call screen's player and participants panel. The player rules
 * cover when playback is allowed, which status line wins, how a position is shown, and how a
 * click's x maps to a time. The panel rules cover when it overlays the protocol, how wide the
 * overlay is, and how it is titled in Russian and English. Every assertion calls a static helper
 * with chosen inputs, so nothing is shared between checks.
 */
using System.Globalization;
using torraVik.Core.Playback;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;

namespace torraVik.Tests.WinApp.Logic;

// Экран разговора: плеер записи и панель участников.
public sealed class CallViewControlsTests
{
    /// <summary>
    /// Russian and English cultures pick the language of every text compared below.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void PlayerIsLockedWhileRecordingAndSaysWhatIsWrong()
    {
        // Play is refused both while a recording runs and while the file is still opening, even
        // with the recorder idle.
        Assert.True(PlayerControls.CanPlay(PlaybackState.Paused, RecordingPhase.Saved));
        Assert.False(PlayerControls.CanPlay(PlaybackState.Playing, RecordingPhase.Recording));
        Assert.False(PlayerControls.CanPlay(PlaybackState.Opening, RecordingPhase.Idle));

        // Damaged audio reports its offset, 83 s shown as 01:23, and this problem text wins over
        // the 40% track-building progress passed alongside.
        Assert.Equal("Файл записи повреждён с 01:23: дальше воспроизвести нельзя.", PlayerControls.StatusText(
            PlaybackState.Paused, PlaybackProblem.AudioDamaged, TimeSpan.FromSeconds(83), RecordingPhase.Idle, 40, Ru));
        // With no position and no progress, a busy output device still gives its own sentence.
        Assert.Equal("The output device is busy.", PlayerControls.StatusText(
            PlaybackState.Ready, PlaybackProblem.DeviceBusy, null, RecordingPhase.Idle, null, En));
        // A paused recording still blocks listening, and that message comes before the 40%
        // progress.
        Assert.Equal("Во время записи прослушивание недоступно.", PlayerControls.StatusText(
            PlaybackState.Ready, PlaybackProblem.None, null, RecordingPhase.Paused, 40, Ru));
        // With no problem and an idle recorder, only the track-building progress is left to
        // report.
        Assert.Equal("Звуковая дорожка строится: 40%", PlayerControls.StatusText(
            PlaybackState.Ready, PlaybackProblem.None, null, RecordingPhase.Idle, 40, Ru));
        // While playing with the track complete and no problem, there is no status line at all.
        Assert.Null(PlayerControls.StatusText(PlaybackState.Playing, PlaybackProblem.None, null, RecordingPhase.Idle, 100, Ru));

        // Both times are shown as zero-padded minutes and seconds.
        Assert.Equal("01:23 / 05:00", PlayerControls.PositionText(TimeSpan.FromSeconds(83), TimeSpan.FromMinutes(5)));
        var duration = TimeSpan.FromMinutes(4);
        // x = 50 in a 200-wide bar is a quarter of the way, and a quarter of 4 minutes is 1
        // minute.
        Assert.Equal(TimeSpan.FromMinutes(1), PlayerControls.PositionAtX(50, 200, duration));
        // Clicks are clamped: x below zero gives the start, x past the width gives the full
        // duration, and a zero width gives the start.
        Assert.Equal([TimeSpan.Zero, duration, TimeSpan.Zero],
            [PlayerControls.PositionAtX(-5, 200, duration), PlayerControls.PositionAtX(300, 200, duration), PlayerControls.PositionAtX(10, 0, duration)]);
    }

    [Fact]
    public void SpeakersPanelOverlaysTheProtocolInANarrowWindow()
    {
        // 800 is narrow and 1200 is not; an unmeasured width of -1 is not treated as narrow.
        Assert.Equal([true, false, false], new[] { 800d, 1200d, -1d }.Select(SpeakersPanelLayout.IsNarrow));
        // The overlay stays 340 wide for a 600 window and for an unmeasured one, and shrinks to
        // 252 in a 300 window.
        Assert.Equal([340d, 252d, 340d], new[] { 600d, 300d, -1d }.Select(SpeakersPanelLayout.OverlayWidth));
        // The panel is hidden only when the first flag is set and the second is not.
        Assert.Equal([true, false, true],
            [SpeakersPanelLayout.IsPanelShown(false, false), SpeakersPanelLayout.IsPanelShown(true, false), SpeakersPanelLayout.IsPanelShown(true, true)]);

        Assert.Equal("Участники (3)", SpeakersPanelLayout.Title(3, Ru));
        // The collapsed toggle names the participant count and appends the number of new voices.
        Assert.Equal("Показать участников (3), новых голосов: 2", SpeakersPanelLayout.ToggleText(3, 2, false, Ru));
        // The expanded toggle with no new voices reads only as hide with the count.
        Assert.Equal("Hide participants (3)", SpeakersPanelLayout.ToggleText(3, 0, true, En));
        // A single new voice gets a heading without a number, while two show the count.
        Assert.Equal(["Новый голос", "Новые голоса: 2"], new[] { 1, 2 }.Select(count => SpeakersPanelLayout.NewVoicesHeading(count, Ru)));
    }
}
