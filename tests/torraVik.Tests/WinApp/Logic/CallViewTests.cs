/*
 * Saves calls through the store base class, then builds the call screen from the stored session.
 * The protocol side checks speaker labels, that the speaker name appears once per run, timecodes,
 * and how playback moves the current line. The participants side checks each person's role, share,
 * utterance count and colour slot, and that merge and move are locked while speaker labelling
 * runs.
 */
using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using torraVik.Tests.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;

namespace torraVik.Tests.WinApp.Logic;

// Экран разговора: строки протокола и участники из сохранённого звонка.
public sealed class CallViewTests : StoreFolder
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    [Fact]
    public async Task ProtocolRowsNameEachSpeakerRunOnceAndFollowPlayback()
    {
        // The microphone line comes first, then two loopback lines, which land at 0, 1 and 2
        // seconds.
        var id = await RecordAsync(Monday, (AudioChannelKind.Microphone, "Привет"),
            (AudioChannelKind.Loopback, "Здравствуйте"), (AudioChannelKind.Loopback, "Слышно хорошо"));
        var protocol = new ProtocolTranscript(await Store.GetSessionAsync(id), Ru);

        // Microphone lines are labelled as the user and loopback lines as the other side.
        Assert.Equal(["Я", "Собеседники", "Собеседники"], protocol.Lines.Select(line => line.Speaker));
        // The third line continues the second speaker's run, so its name is not repeated.
        Assert.Equal([true, true, false], protocol.Lines.Select(line => line.ShowSpeaker));
        Assert.Equal(["00:00", "00:01", "00:02"], protocol.Lines.Select(line => line.Timecode));
        Assert.All(protocol.Lines, line => Assert.Equal(LineKind.Utterance, line.Kind));
        // Sequence 3 belongs to the run that starts at sequence 2, so its block is both sequences.
        Assert.Equal([2L, 3L], protocol.BlockOf(3));

        // 1.5 s falls inside the second line, so index 1 is reported as changed and becomes
        // current.
        Assert.Equal([1], protocol.SetPosition(TimeSpan.FromSeconds(1.5)));
        Assert.Equal(1, protocol.CurrentIndex);
        // 1.6 s is still inside the same line, so nothing changes.
        Assert.Empty(protocol.SetPosition(TimeSpan.FromSeconds(1.6)));
        // The spoken description joins speaker, timecode, a current-line marker and the text.
        Assert.Equal("Собеседники, 00:01, Текущая реплика: Здравствуйте", ProtocolTranscript.Describe(protocol.Lines[1], Ru));
        Assert.Equal([1], protocol.SetPosition(null));
    }

    [Fact]
    public async Task ParticipantsCarryShareAndAreLockedWhileDiarizing()
    {
        // One microphone line and three loopback lines give one local and one remote participant.
        var id = await RecordAsync(Monday, (AudioChannelKind.Microphone, "Раз"),
            (AudioChannelKind.Loopback, "Два"), (AudioChannelKind.Loopback, "Три"), (AudioChannelKind.Loopback, "Четыре"));
        var session = await Store.GetSessionAsync(id);

        var people = SpeakerActions.Participants(session, Ru);
        Assert.Equal([SpeakerRole.Me, SpeakerRole.Remote], people.Select(view => view.Role));
        // With one and three utterances out of four, the shares come out as 25 and 75 percent.
        Assert.Equal([25, 75], people.Select(view => view.SharePercent));
        Assert.Equal([1, 3], people.Select(view => view.Utterances));
        // The local user gets slot 0 and the remote group gets -1.
        Assert.Equal([0, -1], people.Select(view => view.ColorSlot));

        var me = session.Speakers.Single(speaker => speaker.Role == SpeakerRole.Me);
        // The speaker already marked as the user cannot be assigned that role again, and no merge
        // targets are offered for it.
        Assert.False(SpeakerActions.CanAssignMe(me));
        Assert.Empty(SpeakerActions.MergeTargets(session.Speakers, me.Id));

        // With no run state, merge and move are allowed; a running labelling job blocks them and
        // gives the reason.
        Assert.True(SpeakerActions.Availability(session, null, Ru).CanMergeOrMove);
        var diarizing = SpeakerActions.Availability(session, new DiarizationRunState(DiarizationRunKind.Running), Ru);
        Assert.False(diarizing.CanMergeOrMove);
        Assert.Equal("Недоступно: идёт разметка говорящих.", diarizing.Reason);
    }
}
