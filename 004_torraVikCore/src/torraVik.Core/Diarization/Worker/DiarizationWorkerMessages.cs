namespace torraVik.Core.Diarization.Worker;

/// <summary>
/// Строка потокового протокола исполнителя: события самого процесса.
/// </summary>
public abstract record DiarizationWorkerMessage
{
    /// <summary>Строка JSON протокола.</summary>
    public static string Serialize(DiarizationWorkerMessage message)
    {
        // A null message throws ArgumentNullException here, before the JSON code.
        ArgumentNullException.ThrowIfNull(message);
        return WorkerMessageJson.Serialize(message);
    }

    /// <summary>Разбор строки протокола.</summary>
    public static DiarizationWorkerMessage? Parse(string line)
    {
        // The result is nullable, so callers must handle a line that yields no message.
        ArgumentNullException.ThrowIfNull(line);
        return WorkerMessageJson.Parse(line);
    }
}

/// <summary>Процесс жив, аргументы приняты.</summary>
public sealed record WorkerStarted(int ProcessId, long SessionId) : DiarizationWorkerMessage;

/// <summary>
/// Движки загружены: <see cref="LoadDuration" /> — время загрузки, <see cref="Threads" /> — число потоков.
/// </summary>
public sealed record WorkerEngineLoaded(TimeSpan LoadDuration, int Threads) : DiarizationWorkerMessage;
