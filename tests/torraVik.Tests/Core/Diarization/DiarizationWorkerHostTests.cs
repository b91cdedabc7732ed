/*
 * Runs DiarizationWorkerHost in-process against a stored two-voice call. RunAsync builds
 * worker-mode arguments from a DiarizationWorkerRequest plus extra options and gives the host a
 * stdin pipe that stays open. It captures stdout and parses every non-empty line as a
 * DiarizationWorkerMessage. One test follows a successful run from WorkerStarted to WorkerFinished
 * and checks the stored result. The other maps each failing request to its worker error and exit
 * code.
 */
using System.IO.Pipelines;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Recording;
using torraVik.Core.Storage;

namespace torraVik.Tests.Core.Diarization;

// Исполнитель разметки, как его запускает процесс программы (WorkerEntry.RunHostAsync): аргументы запроса,
// stdin родителя, строки JSON в stdout и код выхода; движки грузятся из файлов, проверенных по спецификациям теста.
public sealed class DiarizationWorkerHostTests
{
    [Fact]
    public async Task WorkerDiarizesStoredCallAndReportsItLineByLine()
    {
        await using var call = await TwoVoiceCall.CreateAsync();

        var (exit, messages) = await RunAsync(call, call.ModelsRoot, call.SessionId, "--speaker-names", "reset");

        Assert.Equal((DiarizationWorkerExitCodes.Success, false), (exit.ExitCode, exit.NativeAbandoned));
        // The stream order is checked: the first message must be WorkerStarted for the requested
        // session, and the last must be WorkerFinished.
        Assert.Equal(call.SessionId, Assert.IsType<WorkerStarted>(messages[0]).SessionId);
        Assert.Contains(messages, m => m is WorkerEngineLoaded);
        Assert.Contains(messages, m => m is WorkerProgress { Phase: DiarizationPhase.Embeddings, Total: > 0 });
        var finished = Assert.IsType<WorkerFinished>(messages[^1]);
        Assert.Equal((DiarizationState.Completed, 2, 4, DiarizationSource.StoredAudio),
            (finished.State, finished.Speakers, finished.Assigned, finished.Source));
        // This checks storage as well as the report: the remote segments saved for the call must
        // carry exactly two distinct speakers.
        Assert.Equal(2, (await call.RemoteSpeakersAsync()).Distinct().Count());
    }

    [Fact]
    public async Task WorkerFailsWithItsErrorAndExitCode()
    {
        await using var call = await TwoVoiceCall.CreateAsync();
        // A second call that is created with complete: false and left unfinished gives the
        // SessionInUse case.
        await using var recording = await TwoVoiceCall.CreateAsync(complete: false);

        // SessionId + 100 refers to a session the store does not hold. Both SessionNotFound and
        // SessionInUse are expected to exit with SessionUnavailable.
        await AssertFailsAsync(call, call.ModelsRoot, call.SessionId + 100, DiarizationWorkerError.SessionNotFound, DiarizationWorkerExitCodes.SessionUnavailable);
        await AssertFailsAsync(call, Path.Combine(call.Root, "no-models"), call.SessionId, DiarizationWorkerError.ModelsUnavailable, DiarizationWorkerExitCodes.ModelsUnavailable);
        await AssertFailsAsync(recording, recording.ModelsRoot, recording.SessionId, DiarizationWorkerError.SessionInUse, DiarizationWorkerExitCodes.SessionUnavailable);
        // "--speakers 0" must be rejected before any other output, so exactly one message, a
        // WorkerFailed, is expected.
        var (exit, messages) = await RunAsync(call, call.ModelsRoot, call.SessionId, "--speakers", "0");
        Assert.Equal((DiarizationWorkerExitCodes.BadArguments, DiarizationWorkerError.BadArguments),
            (exit.ExitCode, Assert.IsType<WorkerFailed>(Assert.Single(messages)).Error));
    }

    private static async Task AssertFailsAsync(TwoVoiceCall call, string modelsRoot, long sessionId, DiarizationWorkerError error, int exitCode)
    {
        var (exit, messages) = await RunAsync(call, modelsRoot, sessionId);
        // Only the last message is checked, because lines such as WorkerStarted may come before
        // the failure.
        Assert.Equal((exitCode, error), (exit.ExitCode, Assert.IsType<WorkerFailed>(messages[^1]).Error));
    }

    private static async Task<(DiarizationWorkerExit Exit, DiarizationWorkerMessage[] Messages)> RunAsync(
        TwoVoiceCall call, string modelsRoot, long sessionId, params string[] options)
    {
        var request = new DiarizationWorkerRequest(call.Root, sessionId, modelsRoot);
        string[] args = [.. request.ToArguments(), .. options];
        // This guards the round trip: the arguments produced by ToArguments, with the options
        // appended, must still be recognised as worker mode.
        Assert.True(DiarizationWorkerRequest.IsWorkerMode(args));
        // stdin родителя открыт всё время прогона: его конец означал бы, что родителя нет.
        var stdin = new Pipe();
        using var input = new StreamReader(stdin.Reader.AsStream());
        var output = new StringWriter();
        var exit = await new DiarizationWorkerHost(input, output, NullLoggerFactory.Instance, null, DiarizationStep.LoadSherpaAsync,
            null, call.Models).RunAsync(args, default);
        await stdin.Writer.CompleteAsync();
        // RemoveEmptyEntries drops the empty piece left after the final newline, so each element
        // is one message.
        return (exit, [.. output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => DiarizationWorkerMessage.Parse(line)!)]);
    }
}
