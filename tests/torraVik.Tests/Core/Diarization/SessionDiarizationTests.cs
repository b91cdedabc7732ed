/*
 * Runs the diarization step over a stored two-voice call built by TwoVoiceCall, then checks the
 * returned result, the speaker given to each remote line and the record kept in the store.
 * IAsyncLifetime gives each test a fresh call: InitializeAsync builds it before the test and
 * DisposeAsync deletes it after, so runs in one test never leak into another. RunAsync first
 * verifies the model files the call wrote and hands the verified models to DiarizationStep. The
 * redo tests call it twice on the same call to see what a second run keeps or replaces.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Core.Storage;

namespace torraVik.Tests.Core.Diarization;

// Разметка сохранённого созвона так, как её ведёт проход DiarizationStep: движки sherpa грузятся
// из проверенных файлов моделей, SessionDiarizer режет реплики из сохранённого звука и пишет итог в хранилище.
public sealed class SessionDiarizationTests : IAsyncLifetime
{
    /// <summary>
    /// Set to null! because InitializeAsync assigns it before any test body runs.
    /// </summary>
    private TwoVoiceCall _call = null!;

    public async Task InitializeAsync() => _call = await TwoVoiceCall.CreateAsync();

    public async Task DisposeAsync() => await _call.DisposeAsync();

    [Fact]
    public async Task StoredCallSplitsIntoTwoSpeakersWithTheirLines()
    {
        var outcome = await RunAsync(new DiarizationSettings());

        Assert.Null(outcome.Failure);
        var result = outcome.Result!;
        // The loopback track holds four lines in the voice order A, B, A, B, so two speakers are
        // expected and all four lines get one.
        Assert.Equal((DiarizationState.Completed, DiarizationSource.StoredAudio, 2, 4), (result.State, result.Source, result.Speakers, result.Assigned));
        // Уточнение по голосам реплик прошло (отпечатки посчитаны), но двухсекундных реплик мало для основы.
        Assert.Equal((DiarizationRefinementStatus.NoBasis, 4), (result.Refinement!.Status, result.Refinement.Embedded));
        var speakers = await _call.RemoteSpeakersAsync();
        // Indices follow sequence order from RemoteLines: 0 and 2 are voice A, 1 and 3 are voice
        // B.
        Assert.Equal(speakers[0], speakers[2]);
        Assert.Equal(speakers[1], speakers[3]);
        Assert.NotEqual(speakers[0], speakers[1]);
        // Reading the record back shows the completed state was persisted, not only returned.
        var stored = await _call.Store.GetDiarizationAsync(_call.SessionId, AudioChannelKind.Loopback);
        Assert.Equal(DiarizationState.Completed, stored!.State);
    }

    [Fact]
    public async Task RedoWithFixedSpeakerCountPutsAllLinesOnOneSpeaker()
    {
        await RunAsync(new DiarizationSettings());

        // Forcing one speaker on a call already split into two must regroup the existing labels.
        var redo = await RunAsync(new DiarizationSettings(Speakers: 1));

        Assert.Equal(1, redo.Result!.Speakers);
        // Distinct collapses the four line speaker ids to exactly one.
        Assert.Single((await _call.RemoteSpeakersAsync()).Distinct());
    }

    [Fact]
    public async Task RedoKeepsGivenNamesOrResetsThem()
    {
        await RunAsync(new DiarizationSettings());
        // Speaker of line index 0, which is voice A; it is renamed before the reruns.
        var first = (await _call.RemoteSpeakersAsync())[0];
        await _call.Store.RenameSpeakerAsync(_call.SessionId, first, "Анна", default);

        await RunAsync(new DiarizationSettings(SpeakerNames: SpeakerNamePolicy.Keep));
        // After a Keep rerun, both voice A lines still show the given name.
        Assert.All(await NamesOfVoiceAAsync(), name => Assert.Equal("Анна", name));

        await RunAsync(new DiarizationSettings(SpeakerNames: SpeakerNamePolicy.Reset));
        // After Reset, the same lines have no display name at all.
        Assert.All(await NamesOfVoiceAAsync(), Assert.Null);
    }

    [Fact]
    public async Task MicrophoneLinesPastTheSavedSoundStayUnassigned()
    {
        // Microphone diarization has to be switched on for the session before a Microphone-channel
        // run.
        await _call.Store.SetSessionMicDiarizationAsync(_call.SessionId, true);

        var outcome = await RunAsync(new DiarizationSettings(), AudioChannelKind.Microphone);

        Assert.Null(outcome.Failure);
        var result = outcome.Result!;
        Assert.Equal((DiarizationState.Completed, 1, 1, 2), (result.State, result.Speakers, result.Assigned, result.Unassigned));
    }

    private async Task<string?[]> NamesOfVoiceAAsync()
    {
        var session = await _call.Store.GetSessionAsync(_call.SessionId);
        var speakers = await _call.RemoteSpeakersAsync();
        // Single throws if a line's speaker id is missing from session.Speakers, so a dangling id
        // fails the test.
        return [.. new[] { speakers[0], speakers[2] }.Select(id => session.Speakers.Single(s => s.Id == id).DisplayName)];
    }

    private async Task<DiarizationStepOutcome> RunAsync(DiarizationSettings settings, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        // The verifier checks the files TwoVoiceCall wrote against their specs; the step loads
        // only verified.Models.
        var verified = await new ModelVerifier().VerifyAsync(_call.ModelsRoot, _call.Models, default);
        return await new DiarizationStep(NullLoggerFactory.Instance).RunAsync(
            new DiarizationJob(_call.Store, _call.SessionId, null!, Channel: channel, HasMicSpeech: true),
            verified.Models, settings.EngineOptions(), settings.RunOptions(null, channel), null, default);
    }
}
