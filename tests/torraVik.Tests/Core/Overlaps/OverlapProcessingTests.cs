/*
 * Exercises overlap handling of a stored call, from the scan through user edits to the worker
 * process. InitializeAsync builds a fresh OverlapCall and runs DiarizeAndScanAsync on it. xUnit
 * creates a new class instance for each test, so every test starts from its own store with the
 * scanned moment already saved. Tests drive OverlapProcessor directly with engines loaded from the
 * call, and change state through the store's revise and revert methods or raw SQL. They also run
 * OverlapWorkerHost in-process with in-memory stdin and stdout, parsing each output line into a
 * worker message.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Storage;

namespace torraVik.Tests.Core.Overlaps;

// Спорные моменты сохранённого созвона: поиск по сохранённому звуку, разделение голосов настоящим onnxruntime
// на модели теста, распознавание и голосовые векторы через sherpa-onnx; исполнитель — как его запускает программа.
public sealed class OverlapProcessingTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, hence the null-forgiving initializer.
    /// </summary>
    private OverlapCall _call = null!;

    public async Task InitializeAsync()
    {
        _call = await OverlapCall.CreateAsync();
        // Tests that check scanned moments depend on this call having finished before the test
        // body starts.
        await _call.DiarizeAndScanAsync();
    }

    public async Task DisposeAsync() => await _call.DisposeAsync();

    [Fact]
    public async Task ScanListsTheMomentAndProcessingStoresTheSecondVoiceWithTextAndSpeaker()
    {
        var moment = Assert.Single(await _call.MomentsAsync());
        Assert.Equal((4L, OverlapMomentState.New, AudioChannelKind.Loopback), (moment.Sequence, moment.State, moment.Channel));
        Assert.InRange(moment.OverlapStart.TotalSeconds, 6.9, 7.2);

        await using var engines = await _call.LoadEnginesAsync();
        // No moment list is passed, yet the scanned moment ends Done below, so this call covered
        // the moments the scan stored.
        var batch = await new OverlapProcessor(engines, NullLoggerFactory.Instance).ProcessSessionAsync(_call.Store, _call.SessionId);

        Assert.Equal((OverlapBatchOutcome.Completed, 2), (batch.Outcome, batch.Speakers));
        // The session is reread from the store so the checks cover what was persisted, not only
        // the batch result.
        var session = await _call.Store.GetSessionAsync(_call.SessionId);
        var done = Assert.Single(session.Overlaps!.Moments);
        Assert.Equal(OverlapMomentState.Done, done.State);
        var voice = done.SecondVoice!;
        Assert.False(string.IsNullOrWhiteSpace(voice.Text));
        Assert.True(voice.File!.Exists);
        Assert.InRange(voice.Start.TotalSeconds, 6.8, 7.4);
        // Второй голос отдан собеседнику, который говорит реплику №3 (голос Б).
        Assert.Equal(session.Utterances.Single(u => u.Sequence == 3).SpeakerId, session.SpeakerOfSequence(voice.SpeakerSequence!.Value)!.Id);
    }

    [Fact]
    public async Task ScanListsNoMomentWhenTheVoicesOnlyTakeTurns()
    {
        // With bothAtOnce false the two voices only alternate, so the scan on this separate call
        // must store no moment.
        await using var call = await OverlapCall.CreateAsync(bothAtOnce: false);
        await call.DiarizeAndScanAsync();
        Assert.Empty(await call.MomentsAsync());
    }

    [Fact]
    public async Task MomentWithOnlyOneVoiceEndsWithoutSecondVoice()
    {
        // Момент на реплике №2, где звучит только голос А.
        _call.Sql("""
            INSERT INTO overlap_moments (session_id, utterance_id, channel, overlap_start_ms, overlap_ms, more_voices, state)
            SELECT session_id, id, 1, 1500, 800, 0, 'new' FROM utterances WHERE seq = 2
            """);
        // The moment was inserted with raw SQL, bypassing the scanner, so its id is found through
        // the utterance sequence it was attached to.
        var momentId = (await _call.MomentsAsync()).Single(m => m.Sequence == 2).Id;

        await using var engines = await _call.LoadEnginesAsync();
        // Passing only this id leaves the scanned moment on sequence 4 unprocessed, which is why
        // the batch holds a single moment.
        var batch = await new OverlapProcessor(engines, NullLoggerFactory.Instance).ProcessSessionAsync(_call.Store, _call.SessionId, [momentId]);

        Assert.Equal(OverlapMomentState.NoSecondVoice, Assert.Single(batch.Moments).State);
        var stored = (await _call.MomentsAsync()).Single(m => m.Id == momentId);
        // The null-conditional read yields null both when no second voice is stored and when it
        // has no text.
        Assert.Equal((OverlapMomentState.NoSecondVoice, null), (stored.State, stored.SecondVoice?.Text));
    }

    [Fact]
    public async Task ViewerRevisesTheSecondVoiceAndTheRefinedMainLine()
    {
        var store = _call.Store;
        var id = _call.SessionId;
        // Основную реплику пользователь уже правил: уточнение её текста только предлагается.
        var main = (await store.GetSessionAsync(id)).Utterances.Single(u => u.Sequence == 4);
        // The edit is made before processing, and the current text is passed along with the new
        // one.
        await store.EditUtteranceAsync(id, 4, "правка пользователя", main.Text, default);
        await using (var engines = await _call.LoadEnginesAsync())
            await new OverlapProcessor(engines, NullLoggerFactory.Instance).ProcessSessionAsync(_call.Store, id);
        var moment = Assert.Single(await _call.MomentsAsync());
        Assert.Equal(OverlapRefinementState.Suggested, moment.MainRefinedState);
        // Kept to check that reverting a revision restores the recognized text.
        var recognized = moment.SecondVoice!.RecognizedText;

        await store.ReviseSecondVoiceAsync(id, moment.Id, "перебил собеседник", default);
        Assert.Equal("перебил собеседник", (await _call.MomentsAsync())[0].SecondVoice!.Text);
        await store.RevertSecondVoiceAsync(id, moment.Id, default);
        Assert.Equal(recognized, (await _call.MomentsAsync())[0].SecondVoice!.Text);
        // Assigning the main line's speaker makes the second voice point at that speaker, whose
        // sequence in this session is 2.
        await store.SetSecondVoiceSpeakerAsync(id, moment.Id, main.SpeakerId, default);
        Assert.Equal(2, (await _call.MomentsAsync())[0].SecondVoice!.SpeakerSequence);
        // A null speaker is stored as a manual choice with no speaker, since ManualSpeaker stays
        // true.
        await store.SetSecondVoiceSpeakerAsync(id, moment.Id, null, default);
        var undetermined = (await _call.MomentsAsync())[0].SecondVoice!;
        Assert.Equal((true, null), (undetermined.ManualSpeaker, undetermined.SpeakerSequence));

        await store.ApplyOverlapRefinementAsync(id, moment.Id, default);
        Assert.Equal(moment.MainRefinedText, await MainTextAsync());
        await store.RevertOverlapRefinementAsync(id, moment.Id, default);
        Assert.Equal("правка пользователя", await MainTextAsync());
        // Once reverted, the refinement can no longer be dismissed: the store rejects the call
        // with OverlapInvalidState.
        var again = await Assert.ThrowsAsync<SessionStoreException>(() => store.DismissOverlapRefinementAsync(id, moment.Id, default));
        Assert.Equal(StoreErrorCode.OverlapInvalidState, again.Code);

        // Прошлая автопроверка перенесла основную реплику к голосу Б; возврат — решение пользователя.
        var other = (await store.GetSessionAsync(id)).Utterances.Single(u => u.Sequence == 3).SpeakerId;
        _call.Sql($"UPDATE utterances SET speaker_id = {other}, speaker_source = 3 WHERE id = {main.Id}");
        _call.Sql($"UPDATE overlap_moments SET moved_from_speaker_id = {main.SpeakerId} WHERE id = {moment.Id}");
        // Reverting restores the recorded speaker, marks the source Manual and clears the moment's
        // AutoMove.
        await store.RevertAutoMoveAsync(id, moment.Id, default);
        var back = (await store.GetSessionAsync(id)).Utterances.Single(u => u.Sequence == 4);
        Assert.Equal((main.SpeakerId, UtteranceSpeakerSource.Manual), (back.SpeakerId, back.SpeakerSource));
        Assert.Null((await _call.MomentsAsync())[0].AutoMove);
    }

    private async Task<string> MainTextAsync() =>
        (await _call.Store.GetSessionAsync(_call.SessionId)).Utterances.Single(u => u.Sequence == 4).Text;

    [Fact]
    public async Task WorkerReportsTheRunLineByLineAndEndsWithItsExitCode()
    {
        // Message order matters here: Started must come first and Finished last, with the loaded
        // models and the finished moment in between.
        var (exit, messages) = await RunWorkerAsync(_call.ModelsRoot);
        Assert.Equal((OverlapWorkerExitCodes.Finished, false), (exit.ExitCode, exit.NativeAbandoned));
        Assert.Equal(_call.SessionId, Assert.IsType<OverlapWorkerStarted>(messages[0]).SessionId);
        Assert.Contains(messages, m => m is OverlapWorkerModelsLoaded { Runtime: not "unknown" });
        Assert.Contains(messages, m => m is OverlapWorkerMomentFinished { State: OverlapMomentState.Done });
        Assert.Equal(1, Assert.IsType<OverlapWorkerFinished>(messages[^1]).Processed);

        // Отмена по команде родителя, моделей нет, сессию уже обрабатывает другой процесс.
        (exit, messages) = await RunWorkerAsync(_call.ModelsRoot, "cancel\n");
        Assert.Equal(OverlapWorkerExitCodes.Interrupted, exit.ExitCode);
        Assert.IsType<OverlapWorkerInterrupted>(messages[^1]);
        await AssertFailsAsync(Path.Combine(_call.Root, "no-models"), OverlapWorkerError.ModelsUnavailable, OverlapWorkerExitCodes.ModelsUnavailable);
        // Claiming the session through the store first makes the next worker run find processing
        // already in progress; this comes last because the claim stays in place for the rest of
        // the test.
        await _call.Store.ClaimOverlapProcessingAsync(_call.SessionId, null!, default);
        await AssertFailsAsync(_call.ModelsRoot, OverlapWorkerError.OverlapProcessingInProgress, OverlapWorkerExitCodes.SessionUnavailable);
    }

    /// <summary>
    /// Runs the worker and checks the exit code together with the error carried by the last
    /// message, which must be an OverlapWorkerFailed.
    /// </summary>
    private async Task AssertFailsAsync(string modelsRoot, OverlapWorkerError error, int exitCode)
    {
        var (exit, messages) = await RunWorkerAsync(modelsRoot);
        Assert.Equal((exitCode, error), (exit.ExitCode, Assert.IsType<OverlapWorkerFailed>(messages[^1]).Error));
    }

    private async Task<(OverlapWorkerExit Exit, OverlapWorkerMessage[] Messages)> RunWorkerAsync(string modelsRoot, string? stdin = null)
    {
        // The request is turned into command-line arguments and handed to the host as a launched
        // worker would get them; the empty list names no moment ids, and one thread is used.
        var args = new OverlapWorkerRequest(_call.Root, _call.SessionId, modelsRoot, [], Threads: 1).ToArguments();
        Assert.True(OverlapWorkerRequest.IsWorkerMode(args));
        // stdin родителя открыт всё время прогона: его конец означал бы, что родителя нет.
        using var input = stdin is null ? new StreamReader(new System.IO.Pipelines.Pipe().Reader.AsStream()) : (TextReader)new StringReader(stdin);
        var output = new StringWriter();
        // The verification seam is supplied only for the fixture's models root; any other root
        // gets null.
        var seams = new OverlapHostSeams(VerifyModels: modelsRoot == _call.ModelsRoot ? _call.VerifyModelsAsync : null);
        var exit = await new OverlapWorkerHost(input, output, NullLoggerFactory.Instance, null, null, null, seams).RunAsync(args, default);
        // Output holds one message per line; empty pieces, such as after a final newline, are
        // dropped before parsing.
        return (exit, [.. output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => OverlapWorkerMessage.Parse(line)!)]);
    }
}
