/*
 * Bundles everything the overlap worker entry takes from its surroundings (base directory,
 * environment lookup, input and output stream openers, host runner, runtime preparation, engine
 * loader and immediate exit) as plain values and delegates, so callers can supply their own in
 * place of the real process ones.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Overlaps;
using torraVik.Core.Overlaps.Worker;
using torraVik.Windows.Processes;
using torraVik.WinApp.Services;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace torraVik.WinApp.WinUI;

/// <summary>Порты входа рабочего процесса наложений.</summary>
internal sealed record OverlapWorkerEntryPorts(
    string BaseDirectory,
    Func<string, string?> GetEnvironmentVariable,
    Func<Stream> OpenInput,
    Func<Stream> OpenOutput,
    Func<string[], TextReader, TextWriter, ILoggerFactory, Func<OverlapEnginesRequest, CancellationToken, Task<OverlapEngines>>, Task<OverlapWorkerExit>> RunHost,
    Action PrepareRuntime,
    Func<OverlapEnginesRequest, ILoggerFactory, CancellationToken, Task<OverlapEngines>> LoadEngines,
    Action<int> ImmediateExit)
{
    /// <summary>
    /// Binds the ports to the live process. PrepareRuntime and BaseDirectory both read
    /// AppContext.BaseDirectory. The static loader captures nothing: it spreads the request's
    /// transcription, embedding, separation and options into OverlapEngines.LoadAsync along with
    /// the logger factory and token.
    /// </summary>
    public static OverlapWorkerEntryPorts ForProcess() => new(
        AppContext.BaseDirectory,
        Environment.GetEnvironmentVariable,
        Console.OpenStandardInput,
        Console.OpenStandardOutput,
        OverlapWorkerEntry.RunHostAsync,
        () => OverlapWorkerEntry.PrepareRuntime(AppContext.BaseDirectory),
        static (request, loggerFactory, cancellationToken) => OverlapEngines.LoadAsync(
            request.Transcription,
            request.Embedding,
            request.Separation,
            request.Options,
            loggerFactory,
            cancellationToken),
        torraVik.Windows.Processes.ImmediateExit.Now);
}
