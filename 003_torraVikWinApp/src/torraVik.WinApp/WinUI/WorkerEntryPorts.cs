using System;
using System.IO;
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Windows.Processes;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.WinUI;

// The diarization worker process entry's process-level ports: the base
// directory for the model paths, the environment read, the process streams,
// the entry's host body, the engine load, and the immediate exit.
internal sealed record WorkerEntryPorts(
    string BaseDirectory,
    Func<string, string?> GetEnvironmentVariable,
    Func<Stream> OpenInput,
    Func<Stream> OpenOutput,
    Func<string[], TextReader, TextWriter, ILoggerFactory,
        Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory,
            System.Threading.CancellationToken, System.Threading.Tasks.Task<LoadedDiarizer>>, System.Threading.Tasks.Task<DiarizationWorkerExit>> RunHost,
    Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory,
        System.Threading.CancellationToken, System.Threading.Tasks.Task<LoadedDiarizer>> LoadEngine,
    Action<int> ImmediateExit)
{
    // The real ports: the genuine console streams, the environment read, the
    // worker entry's host body, the real engine load path and the immediate
    // exit.
    public static WorkerEntryPorts ForProcess() => new(
        BaseDirectory: AppContext.BaseDirectory,
        GetEnvironmentVariable: Environment.GetEnvironmentVariable,
        OpenInput: Console.OpenStandardInput,
        OpenOutput: Console.OpenStandardOutput,
        RunHost: WorkerEntry.RunHostAsync,
        LoadEngine: WorkerEntry.LoadEngineAsync,
        ImmediateExit: torraVik.Windows.Processes.ImmediateExit.Now);
}
