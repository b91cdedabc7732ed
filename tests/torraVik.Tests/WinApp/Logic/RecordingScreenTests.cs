/*
 * Feeds recognised utterances and level samples into RecordingScreenState the way a running
 * recording would. The checks cover the feed grouped by person under the user's own name, speech
 * shares computed by duration, and the level history reduced to one bar per step. Duplicate
 * utterance notices are fed in on purpose to show that they are not counted twice.
 */
using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Recording;
using torraVik.Core.Transcription;
using torraVik.WinApp.Logic;

namespace torraVik.Tests.WinApp.Logic;

// Экран идущей записи: лента по людям, доли речи и осциллограмма уровней.
public sealed class RecordingScreenTests
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Microphone lines are attributed to the user and all other channels to the remote side; the
    /// recognition time is the utterance's end.
    /// </summary>
    private static RecordingNotice Said(long sequence, AudioChannelKind channel, double from, double to, string text) =>
        new TranscriptNotice(new UtteranceRecognized(TimeSpan.FromSeconds(to),
            new Utterance(sequence, channel, channel == AudioChannelKind.Microphone ? SpeakerRole.Me : SpeakerRole.Remote,
                TimeSpan.FromSeconds(from), TimeSpan.FromSeconds(to), text, TimeSpan.Zero)));

    [Fact]
    public void FeedGroupsPeopleAndCountsTheirShareOfSpeech()
    {
        // "Анна" is the name shown for the user's own group in the feed.
        var screen = new RecordingScreenState("Анна", TimeProvider.System, Ru);
        // Before any speech there is no share to show.
        Assert.Null(screen.Shares.Percent);

        screen.Apply(Said(1, AudioChannelKind.Microphone, 0, 3, "Начнём"));
        screen.Apply(Said(2, AudioChannelKind.Loopback, 3, 4, "Да"));
        // Sequence 2 arrives twice; counting it once gives 3 s against 1 s, which is 75/25 rather
        // than 60/40.
        screen.Apply(Said(2, AudioChannelKind.Loopback, 3, 4, "Да"));

        Assert.Equal(["Анна", "Собеседники"], screen.Feed.Groups.Select(group => group.Speaker));
        Assert.Equal((75, 25), screen.Shares.Percent);

        // Clear resets the shares to the no-speech state.
        screen.Shares.Clear();
        Assert.Null(screen.Shares.Percent);
    }

    [Fact]
    public void LevelsKeepOneLoudestSamplePerStepAndFillGapsWithSilence()
    {
        var screen = new RecordingScreenState("Анна", TimeProvider.System, Ru);
        // Samples at 0 and 50 ms share the first step, so each channel keeps its louder value: -30
        // for the microphone and -20 for loopback.
        screen.Levels.Add(TimeSpan.Zero, loopbackDbfs: -120, microphoneDbfs: -30);
        screen.Levels.Add(TimeSpan.FromMilliseconds(50), loopbackDbfs: -20, microphoneDbfs: -60);
        // Nothing arrives for steps 1 and 2, and the next sample lands on step 3.
        screen.Levels.Add(LevelHistory.SampleInterval * 3, loopbackDbfs: 0, microphoneDbfs: -90);

        // The asserted values fit a linear scale from -60 dBFS as 0 to 0 dBFS as 1, with quieter
        // levels held at 0: -30 maps to 0.5, -20 to 2/3, -90 to 0 and 0 to 1.
        var bars = screen.Levels.Bars(10);
        Assert.Equal(4, bars.Count);
        Assert.Equal(0.5f, bars[0].Mine, 3);
        Assert.Equal(2f / 3, bars[0].Their, 3);
        // A step with no sample becomes a silent bar.
        Assert.Equal((0f, 0f), bars[1]);
        Assert.Equal((0f, 1f), bars[3]);
        // The argument caps how many bars come back.
        Assert.Equal(2, screen.Levels.Bars(2).Count);
    }
}
