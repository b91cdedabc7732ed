/*
 * Test harness that records a call through the real pipeline. It writes small placeholder model
 * files and verifies them, loads the speech engine from the verified set, and opens a session
 * store in a temporary root. `RecordAsync` then runs a `TranscriptionSession` over WAV file
 * sources and sends each event to the list it returns, to the store recorder and to the transcript
 * files. The session writes its audio into the recorder's directory. `Tone` and `WriteWav` build
 * the 16-bit PCM input files.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Models;
using torraVik.Core.Output;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Transcription;

/// <summary>
/// Запись созвона так, как её ведёт программа: проверенные модели → движок речи, WAV-файлы как микрофон и
/// звук собрания (отладочная подмена звука), хранилище с записывающим сессию, сессия транскрибации с
/// сохранённым звуком и файлы транскрипта; каждое событие сессии уходит и в хранилище, и в файлы.
/// </summary>
internal sealed class RecordingRun : IAsyncDisposable
{
    /// <summary>
    /// Sample rate of the generated tones and WAV files.
    /// </summary>
    public const int Rate = 16_000;

    private RecordingRun(string root, VerifiedModelSet models, SherpaSpeechEngine engine, SessionStore store)
    {
        Root = root;
        Models = models;
        Engine = engine;
        Store = store;
    }

    public string Root { get; }
    public VerifiedModelSet Models { get; }
    public SherpaSpeechEngine Engine { get; }
    public SessionStore Store { get; }

    public static async Task<RecordingRun> CreateAsync()
    {
        string root = Directory.CreateTempSubdirectory("torraVik-transcription-").FullName;
        // Файлы моделей маленькие, сведения о них (размер, SHA-256) — по самим файлам; имена и каталоги — из каталога моделей.
        string models = Path.Combine(root, "models");
        // Every model needed for transcription and diarization is written. Each spec comes back
        // with the size and hash of the file actually written.
        ModelSpec[] specs = [.. ModelCatalog.RequiredForTranscription.Concat(ModelCatalog.RequiredForDiarization)
            .Select(model => WriteModel(models, model))];
        // The verifier reads the files from disk and checks them against those specs. Its report
        // supplies the model set the engine loads.
        ModelVerificationReport report = await new ModelVerifier().VerifyAsync(models, specs, CancellationToken.None);
        SherpaSpeechEngine engine = await SherpaSpeechEngine.LoadAsync(
            report.Models!, new SpeechEngineOptions(), NullLoggerFactory.Instance, CancellationToken.None);
        // The store lives under the same temporary root, so `DisposeAsync` removes it too.
        SessionStore store = await SessionStore.OpenAsync(new SessionStoreOptions { RootDirectory = Path.Combine(root, "store") },
            TimeProvider.System, NullLoggerFactory.Instance, CancellationToken.None);
        return new RecordingRun(root, report.Models!, engine, store);
    }

    /// <summary>
    /// Источники отладочной подмены звука, как их создаёт FakeAudioSetup; <paramref name="realTime"/> = false —
    /// файлы читаются так быстро, как принимает сессия (метки — позиция в файле, шкала не зависит от нагрузки машины).
    /// </summary>
    public static IReadOnlyList<IAudioSource> WavSources(string microphoneWav, string loopbackWav, bool realTime, TimeProvider time)
    {
        // A single options object serves both sources, so both channels use the same pacing.
        var options = new WaveFileSourceOptions { RealTime = realTime };
        return
        [
            new WaveFileSource(microphoneWav, AudioChannelKind.Microphone, options, time),
            new WaveFileSource(loopbackWav, AudioChannelKind.Loopback, options, time),
        ];
    }

    /// <summary>Записывает созвон до конца файлов; возвращает номер сессии, каталог транскрипта и события.</summary>
    public async Task<(long SessionId, string OutputDirectory, IReadOnlyList<TranscriptEvent> Events)> RecordAsync(
        IReadOnlyList<IAudioSource> sources, TimeProvider time, TranscriptionSessionOptions? options = null)
    {
        // Each source's channel is labelled with the channel name.
        var info = new SessionInfo(DateTimeOffset.Now, "1.0.0", "live", Engine.RecognizerModelId, Engine.VadModelId,
            sources.ToDictionary(source => source.Channel, source => source.Channel.ToString()));
        var events = new List<TranscriptEvent>();
        // `saveAudio: true` makes the recorder provide an audio directory, which is passed to the
        // session below.
        await using SessionRecorder recorder = await Store.BeginSessionAsync(info, saveAudio: true, CancellationToken.None);
        await using SessionOutput output = await SessionOutput.CreateAsync(Path.Combine(Root, "out"), info, CancellationToken.None);
        // The caller's options are kept except for the audio directory, which is always the
        // recorder's.
        await using (var session = new TranscriptionSession(Engine, sources,
            (options ?? new TranscriptionSessionOptions()) with { StoredAudioDirectory = recorder.AudioDirectory },
            time, NullLoggerFactory.Instance))
        {
            IAsyncEnumerable<TranscriptEvent> stream = session.ReadEventsAsync(CancellationToken.None);
            await session.StartAsync(CancellationToken.None);
            // Each event goes to the list, the store and the transcript files in that order. The
            // test demands a null result from the file writer for every event.
            await foreach (TranscriptEvent transcriptEvent in stream)
            {
                events.Add(transcriptEvent);
                await recorder.WriteAsync(transcriptEvent, CancellationToken.None);
                Assert.Null(await output.WriteAsync(transcriptEvent, CancellationToken.None));
            }

            // The event stream ends first. Awaiting `Completion` then surfaces any failure in the
            // session itself.
            await session.Completion;
            // The call length is the furthest position any channel reached.
            TimeSpan timeline = session.GetMetrics().Channels.Max(channel => channel.Position);
            RecorderCompletion completion = await recorder.CompleteAsync(timeline, CancellationToken.None);
            Assert.Equal(StoredSessionState.Completed, completion.State);
        }

        // Sources are disposed only after the session is disposed.
        foreach (IAudioSource source in sources)
        {
            await source.DisposeAsync();
        }

        return (recorder.SessionId, output.DirectoryPath, events);
    }

    public async ValueTask DisposeAsync()
    {
        // The engine and store are released, then pooled connections are cleared, before the
        // folder is deleted.
        Engine.Dispose();
        await Store.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>Тон <paramref name="hertz"/> Гц амплитудой 0,5 длиной <paramref name="seconds"/> с.</summary>
    public static float[] Tone(double hertz, double seconds, int rate = Rate)
    {
        // The sample count is truncated: 0.5 s at 16,000 Hz gives 8,000 samples.
        var samples = new float[(int)(seconds * rate)];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = 0.5f * (float)Math.Sin(2 * Math.PI * hertz * i / rate);
        }

        return samples;
    }

    /// <summary>WAV 16 бит длиной <paramref name="seconds"/> с: тишина и тоны (начало, частота, длина) во всех каналах.</summary>
    public static string WriteWav(string path, double seconds, params (double Start, double Hertz, double Length)[] tones) =>
        WriteWav(path, Rate, 1, seconds, tones);

    public static string WriteWav(string path, int rate, int channels, double seconds, params (double Start, double Hertz, double Length)[] tones)
    {
        // Silence at first, since the array starts as zeros. Each tone then overwrites its slice
        // from `start * rate`, so a tone at 1.0 s begins at sample 16,000.
        var pcm = new short[(int)(seconds * rate)];
        foreach (var (start, hertz, length) in tones)
        {
            float[] tone = Tone(hertz, length, rate);
            for (int i = 0; i < tone.Length; i++)
            {
                pcm[(int)(start * rate) + i] = (short)(tone[i] * short.MaxValue);
            }
        }

        // Two bytes per sample per channel. One second of stereo at 16 kHz is 64,000 bytes.
        int dataBytes = pcm.Length * 2 * channels;
        // 44 bytes for the RIFF, `fmt ` and `data` headers, then the samples.
        var bytes = new byte[44 + dataBytes];
        "RIFF"u8.CopyTo(bytes);
        // The RIFF size counts everything after its first 8 bytes.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), bytes.Length - 8);
        "WAVEfmt "u8.CopyTo(bytes.AsSpan(8));
        // A 16-byte `fmt ` chunk with format 1 (PCM).
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(22), (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), rate);
        // Byte rate and block align both follow from 16-bit samples times the channel count.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), rate * 2 * channels);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32), (short)(2 * channels));
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34), 16);
        "data"u8.CopyTo(bytes.AsSpan(36));
        // Size of the sample data that follows.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), dataBytes);
        for (int i = 0; i < pcm.Length * channels; i++)
        {
            // `i / channels` repeats each mono sample in every channel. With 2 channels, output
            // slots 0 and 1 both hold `pcm[0]`.
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(44 + i * 2), pcm[i / channels]);
        }

        File.WriteAllBytes(path, bytes);
        return path;
    }

    internal static ModelSpec WriteModel(string modelsRoot, ModelSpec model)
    {
        // Files go into the model's relative directory from the catalog, so the verifier finds
        // them where it expects.
        string directory = Path.Combine(modelsRoot, model.RelativeDirectory);
        Directory.CreateDirectory(directory);
        var files = new List<ModelFileSpec>();
        foreach (ModelFileSpec file in model.Files)
        {
            // Small text content that is different for each file.
            byte[] content = System.Text.Encoding.UTF8.GetBytes("модель для испытаний: " + file.RelativePath);
            File.WriteAllBytes(Path.Combine(directory, file.RelativePath), content);
            // The spec gets the real size and the lowercase hex SHA-256 of that content, so
            // verification succeeds.
            files.Add(file with { SizeBytes = content.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(content)) });
        }

        return model with { Files = files };
    }
}
