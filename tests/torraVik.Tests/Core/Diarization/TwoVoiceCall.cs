using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Models;
using torraVik.Core.Output;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Diarization;

/// <summary>
/// Сохранённый созвон во временном хранилище: запись с разметкой и сохранением звука, как её ведёт программа;
/// звук собеседников — четыре реплики двух разных голосов (А, Б, А, Б), записанные писателем Ogg/Opus записи;
/// звук микрофона — 3,5 с третьего голоса, а две короткие реплики микрофона сказаны уже после его конца.
/// Рядом — маленькие файлы моделей разметки и их спецификации для <see cref="ModelVerifier"/>.
/// </summary>
internal sealed class TwoVoiceCall : IAsyncDisposable
{
    /// <summary>
    /// All sample positions are seconds times Rate. For example, a line starting at 3 s begins at
    /// sample 48,000.
    /// </summary>
    private const int Rate = 16_000;

    /// <summary>Реплики собеседников: номер, начало в секундах, голос (0 — А, 1 — Б); каждая по 1,5 с.</summary>
    public static readonly (long Sequence, double Start, int Voice)[] RemoteLines = [(2, 1, 0), (3, 3, 1), (4, 5, 0), (5, 7, 1)];

    /// <summary>
    /// The last line runs from 7 s to 8.5 s, which fits inside the 9 s loopback track.
    /// </summary>
    private const double LineSeconds = 1.5;
    private static readonly TimeSpan Length = TimeSpan.FromSeconds(9);

    /// <summary>
    /// This is set only when the call is left unfinished. The recorder stays open until
    /// DisposeAsync.
    /// </summary>
    private readonly SessionRecorder? _recording;

    private TwoVoiceCall(string root, SessionStore store, long sessionId, IReadOnlyList<ModelSpec> models, SessionRecorder? recording)
    {
        _recording = recording;
        Root = root;
        Store = store;
        SessionId = sessionId;
        Models = models;
    }

    public string Root { get; }
    public SessionStore Store { get; }
    public long SessionId { get; }
    public string ModelsRoot => Path.Combine(Root, "models");

    /// <summary>Спецификации моделей разметки для записанных тестом файлов (имена и пути — как в каталоге).</summary>
    public IReadOnlyList<ModelSpec> Models { get; }

    /// <param name="complete">Запись завершена; иначе созвон ещё записывается.</param>
    public static async Task<TwoVoiceCall> CreateAsync(bool complete = true)
    {
        string root = Directory.CreateTempSubdirectory("torraVik-diarization-").FullName;
        SessionStore store = await SessionStore.OpenAsync(
            new SessionStoreOptions { RootDirectory = root }, TimeProvider.System, NullLoggerFactory.Instance, default);
        SessionRecorder recorder = await store.BeginSessionAsync(NewSession.DefaultInfo,
            new SessionRecordingOptions { SaveAudio = true, Diarization = DiarizationMode.Capture }, default);
        string directory = recorder.AudioDirectory!;
        // The writer opens its file with FileMode.CreateNew, which needs the directory to exist
        // already.
        Directory.CreateDirectory(directory);
        // 9 s × 16,000 = 144,000 samples of silence. The line at 7 s takes samples 112,000 to
        // 136,000.
        var remote = new float[(int)(Length.TotalSeconds * Rate)];
        foreach (var (_, start, voice) in RemoteLines)
            Voice(voice, LineSeconds).CopyTo(remote, (int)(start * Rate));
        var mic = Voice(2, 3.5);
        Write(Path.Combine(directory, StoredAudioFormat.FileName(AudioChannelKind.Loopback)), remote);
        Write(Path.Combine(directory, StoredAudioFormat.FileName(AudioChannelKind.Microphone)), mic);

        // The session is marked Running before any utterance is written.
        await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), default);
        await recorder.WriteAsync(Said(1, AudioChannelKind.Microphone, SpeakerRole.Me, 0, 3.5, "Алло, слышно?"), default);
        foreach (var (sequence, start, voice) in RemoteLines)
            await recorder.WriteAsync(Said(sequence, AudioChannelKind.Loopback, SpeakerRole.Remote, start, LineSeconds, $"Голос {voice}, реплика {sequence}"), default);
        await recorder.WriteAsync(Said(6, AudioChannelKind.Microphone, SpeakerRole.Me, 8, 0.4, "Угу"), default);
        await recorder.WriteAsync(Said(7, AudioChannelKind.Microphone, SpeakerRole.Me, 8.5, 0.4, "Ага"), default);
        long sessionId = recorder.SessionId;
        // Without completion, neither Stopped nor CompleteAsync is written, and the recorder is
        // handed to the instance so it stays open.
        if (complete)
        {
            await recorder.WriteAsync(new SessionStateChanged(Length, SessionState.Stopped), default);
            await recorder.CompleteAsync(Length, default);
            await recorder.DisposeAsync();
        }

        return new TwoVoiceCall(root, store, sessionId, WriteModels(Path.Combine(root, "models")), complete ? null : recorder);
    }

    /// <summary>Говорящий каждой реплики собеседников по порядку номеров.</summary>
    public async Task<long[]> RemoteSpeakersAsync()
    {
        var session = await Store.GetSessionAsync(SessionId);
        return [.. session.Utterances.Where(u => u.Channel == AudioChannelKind.Loopback).OrderBy(u => u.Sequence).Select(u => u.SpeakerId)];
    }

    public async ValueTask DisposeAsync()
    {
        if (_recording is not null)
            await _recording.DisposeAsync();
        await Store.DisposeAsync();
        // Pooled SQLite connections can keep the database file open, and clearing them lets
        // Directory.Delete remove it.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }

    private static UtteranceRecognized Said(long sequence, AudioChannelKind channel, SpeakerRole role, double start, double seconds, string text)
    {
        var from = TimeSpan.FromSeconds(start);
        var to = from + TimeSpan.FromSeconds(seconds);
        // The event is stamped at the utterance end, with a fixed 100 ms latency.
        return new UtteranceRecognized(to, new Utterance(sequence, channel, role, from, to, text, TimeSpan.FromMilliseconds(100)));
    }

    /// <summary>
    /// Голос — гармонический сигнал: А с основным тоном 120 Гц и тёмным тембром, Б — 290 Гц и светлым,
    /// третий (микрофон) — 200 Гц; лёгкое дрожание тона, как у живого голоса.
    /// </summary>
    private static float[] Voice(int voice, double seconds)
    {
        // tilt is the exponent in the 1/k^tilt harmonic falloff. A larger tilt weakens the upper
        // harmonics and darkens the voice.
        var (pitch, tilt) = voice switch { 0 => (120.0, 1.4), 1 => (290.0, 0.6), _ => (200.0, 1.0) };
        var samples = new float[(int)(seconds * Rate)];
        double phase = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (double)Rate;
            // Phase is accumulated rather than computed from t, so the 1 % vibrato at 5 Hz stays
            // continuous without phase jumps.
            phase += 2 * Math.PI * pitch * (1 + 0.01 * Math.Sin(2 * Math.PI * 5 * t)) / Rate;
            double value = 0;
            // Only harmonics below 3.5 kHz are summed, well under the 8 kHz Nyquist limit. That
            // gives 29 harmonics at 120 Hz and 12 at 290 Hz.
            for (var k = 1; k * pitch < 3_500; k++)
                value += Math.Sin(k * phase) / Math.Pow(k, tilt);
            samples[i] = (float)(0.25 * value);
        }

        return samples;
    }

    private static void Write(string path, float[] samples)
    {
        // CreateNew fails if the file already exists, so nothing from an earlier write is
        // overwritten.
        using var writer = new OggOpusWriter(path, static target => new FileStream(target, FileMode.CreateNew, FileAccess.Write));
        writer.WriteSamples(samples);
        // Complete finishes the Ogg stream before the writer is disposed.
        writer.Complete();
    }

    /// <summary>Файлы моделей по путям каталога и спецификации с их настоящими размером и SHA-256.</summary>
    private static IReadOnlyList<ModelSpec> WriteModels(string modelsRoot) =>
        [.. ModelCatalog.RequiredForDiarization.Select(spec => spec with
        {
            Files = [.. spec.Files.Select(file =>
            {
                string path = Path.Combine(modelsRoot, spec.RelativeDirectory, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Putting spec.Id in the content gives every model a distinct hash. Its size and
                // SHA-256 are taken from these same bytes, so ModelVerifier accepts the files.
                byte[] content = System.Text.Encoding.UTF8.GetBytes("тестовая модель " + spec.Id);
                File.WriteAllBytes(path, content);
                return new ModelFileSpec(file.RelativePath, content.Length, Convert.ToHexStringLower(SHA256.HashData(content)));
            })],
        })];
}
