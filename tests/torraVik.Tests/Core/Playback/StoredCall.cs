/*
 * Builds a three-second saved call in a fresh temporary store for the playback tests. CreateAsync
 * begins a session with audio saving and writes both channel tracks straight into the recorder's
 * audio directory. It then records the running state, one utterance per channel and the stop, and
 * completes the session. The store stays open for the tests, and DisposeAsync closes it before
 * deleting the whole root.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Playback;

/// <summary>
/// Сохранённый созвон во временном хранилище: звук каналов пишет писатель Ogg/Opus записи,
/// реплики и итог — записывающий сессию; читается он обратно через хранилище.
/// </summary>
internal sealed class StoredCall : IAsyncDisposable
{
    /// <summary>Длина звука: три секунды; тон микрофона в первой, тон собеседника во второй.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Only CreateAsync builds instances, so every StoredCall holds a completed session.
    /// </summary>
    private StoredCall(string root, SessionStore store, long sessionId, string audioDirectory)
    {
        Root = root;
        Store = store;
        SessionId = sessionId;
        AudioDirectory = audioDirectory;
    }

    public string Root { get; }
    public SessionStore Store { get; }
    public long SessionId { get; }
    public string AudioDirectory { get; }

    /// <summary>
    /// Uses the same StoredAudioFormat.FileName as CreateAsync, so tests reach the files that were
    /// written.
    /// </summary>
    public string PathOf(AudioChannelKind channel) => Path.Combine(AudioDirectory, StoredAudioFormat.FileName(channel));

    public static async Task<StoredCall> CreateAsync()
    {
        // A GUID-named root keeps concurrent tests from sharing a store.
        string root = Path.Combine(Path.GetTempPath(), "torravik-call-" + Guid.NewGuid().ToString("N"));
        SessionStore store = await SessionStore.OpenAsync(
            new SessionStoreOptions { RootDirectory = root }, TimeProvider.System, NullLoggerFactory.Instance, CancellationToken.None);
        var info = new SessionInfo(
            new DateTimeOffset(2026, 3, 2, 10, 15, 0, TimeSpan.Zero), "1.0.0", "test", "recognizer", "vad",
            new Dictionary<AudioChannelKind, string> { [AudioChannelKind.Microphone] = "Микрофон", [AudioChannelKind.Loopback] = "Динамики" });
        SessionRecorder recorder = await store.BeginSessionAsync(info, saveAudio: true, CancellationToken.None);
        string directory = recorder.AudioDirectory!;
        // The directory is created before writing because each track is opened with
        // FileMode.CreateNew, which needs the parent to exist.
        Directory.CreateDirectory(directory);
        WriteTrack(Path.Combine(directory, StoredAudioFormat.FileName(AudioChannelKind.Microphone)), toneSecond: 0);
        WriteTrack(Path.Combine(directory, StoredAudioFormat.FileName(AudioChannelKind.Loopback)), toneSecond: 1);

        await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), CancellationToken.None);
        // Each utterance spans 0.8 s inside its channel's tone second: 0.1–0.9 s on the
        // microphone, 1.1–1.9 s on loopback.
        await recorder.WriteAsync(Said(1, AudioChannelKind.Microphone, SpeakerRole.Me, 0.1, "Привет, это *я*"), CancellationToken.None);
        await recorder.WriteAsync(Said(2, AudioChannelKind.Loopback, SpeakerRole.Remote, 1.1, "Добрый день"), CancellationToken.None);
        await recorder.WriteAsync(new SessionStateChanged(Length, SessionState.Stopped), CancellationToken.None);
        await recorder.CompleteAsync(Length, CancellationToken.None);
        long sessionId = recorder.SessionId;
        await recorder.DisposeAsync();
        return new StoredCall(root, store, sessionId, directory);
    }

    public Task<StoredSession> LoadAsync() => Store.GetSessionAsync(SessionId);

    public async ValueTask DisposeAsync()
    {
        // The store is disposed first so its files are closed before the directory is removed; an
        // IOException during deletion is swallowed, and the directory is left behind.
        await Store.DisposeAsync();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private static UtteranceRecognized Said(long sequence, AudioChannelKind channel, SpeakerRole role, double startSeconds, string text)
    {
        TimeSpan start = TimeSpan.FromSeconds(startSeconds);
        TimeSpan end = start + TimeSpan.FromSeconds(0.8);
        return new UtteranceRecognized(end, new Utterance(sequence, channel, role, start, end, text, TimeSpan.FromMilliseconds(200)));
    }

    /// <summary>Секунда тона 440 Гц (амплитуда 0,5) на своём месте, остальное — тишина.</summary>
    private static void WriteTrack(string path, int toneSecond)
    {
        // CreateNew throws if the track file already exists rather than overwriting it.
        using var writer = new OggOpusWriter(path, static target => new FileStream(target, FileMode.CreateNew, FileAccess.Write));
        // 16 000 samples is one second at 16 kHz, so this array serves both as the tone second and
        // as the silence length.
        var tone = new float[16_000];
        for (int i = 0; i < tone.Length; i++)
        {
            // At 16 kHz one period of 440 Hz is about 36.4 samples; sample 0 is 0 and peaks stay
            // at ±0.5.
            tone[i] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 16_000f);
        }

        int seconds = (int)Length.TotalSeconds;
        for (int second = 0; second < seconds; second++)
        {
            if (second == toneSecond)
            {
                writer.WriteSamples(tone);
            }
            else
            {
                writer.WriteSilence(tone.Length);
            }
        }

        // The reader test expects a file finished this way to report IsComplete.
        writer.Complete();
    }
}
