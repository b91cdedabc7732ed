/*
 * Each test writes synthetic WAV tones into a fresh RecordingRun, records them through the
 * transcription pipeline and then checks what the run's store and output directory hold.
 * RecordAsync takes the two channel sources and a clock, and returns the session id, the output
 * directory and the pipeline events. Utterance text is never hard-coded. Recognize runs the same
 * engine on the isolated tone, so the assertions hold for whatever text the recognizer stub gives.
 * Every test owns its run and disposes it asynchronously at the end.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Output;
using torraVik.Core.Recording;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using torraVik.Core.Transcription.Retranscription;

namespace torraVik.Tests.Core.Transcription;

/// <summary>Живая транскрибация двух каналов до сохранённого созвона и повторное распознавание его канала.</summary>
public sealed class TranscriptionSessionTests
{
    // Тоны на серединах «букв» заглушки распознавателя: 300 Гц — у микрофона, 1500 Гц — у собеседника.
    private const double MeHertz = 300, RemoteHertz = 1500;

    [Fact]
    public async Task TwoWavChannels_BecomeStoredCallWithUtterancesAudioAndTranscript()
    {
        await using RecordingRun run = await RecordingRun.CreateAsync();
        // Each tone is (start, hertz, length) in seconds. The microphone speaks at 0.3–0.84 s and
        // 2.0–2.9 s, and the loopback speaks at 1.0–1.72 s, so the three lines never overlap in
        // time.
        string mic = RecordingRun.WriteWav(Path.Combine(run.Root, "mic.wav"), 3.2, (0.3, MeHertz, 0.54), (2.0, MeHertz, 0.9));
        string loopback = RecordingRun.WriteWav(Path.Combine(run.Root, "loopback.wav"), 3.2, (1.0, RemoteHertz, 0.72));

        // With realTime false the files are read as fast as possible, so the test does not wait
        // the 3.2 seconds of audio.
        var (sessionId, outputDirectory, _) = await run.RecordAsync(
            RecordingRun.WavSources(mic, loopback, realTime: false, TimeProvider.System), TimeProvider.System);

        // Каждая реплика — текст своего тона на своём канале и на месте тона в файле (каналы читаются
        // наперегонки, поэтому порядок публикации реплик разных каналов не задан: сравнение по времени).
        StoredSession call = await run.Store.GetSessionAsync(sessionId);
        // Sorting by start puts the lines in the same order as the tones array: mic, loopback,
        // mic.
        StoredUtterance[] lines = [.. call.Utterances.OrderBy(line => line.Start)];
        Assert.Equal(StoredSessionState.Completed, call.Summary.State);
        (AudioChannelKind Channel, double Start, double Length)[] tones =
            [(AudioChannelKind.Microphone, 0.3, 0.54), (AudioChannelKind.Loopback, 1.0, 0.72), (AudioChannelKind.Microphone, 2.0, 0.9)];
        // The expected text for each line comes from recognizing the same tone alone, so only the
        // channel and the tone length decide it.
        Assert.Equal(tones.Select(tone => (tone.Channel, Recognize(run, tone.Channel == AudioChannelKind.Microphone ? MeHertz : RemoteHertz, tone.Length))),
            lines.Select(line => (line.Channel, line.Text)));
        Assert.All(lines.Zip(tones), pair =>
        {
            // The start may be off by 50 ms either way, and the end may be up to 100 ms late. For
            // the loopback line the end must fall in 1.67–1.82 s.
            Assert.InRange(pair.First.Start.TotalSeconds, pair.Second.Start - 0.05, pair.Second.Start + 0.05);
            Assert.InRange(pair.First.End.TotalSeconds, pair.Second.Start + pair.Second.Length - 0.05, pair.Second.Start + pair.Second.Length + 0.1);
        });

        // Сохранённый звук каналов (Ogg Opus) читается обратно на той же шкале: тон там, где реплика его канала.
        Assert.Equal([AudioChannelKind.Microphone, AudioChannelKind.Loopback], call.Audio.Select(file => file.Channel).Order());
        Assert.All(call.Audio, file => Assert.Equal((true, StoredAudioState.Complete), (file.Exists, file.State)));
        float[] micAudio = ReadStored(call, AudioChannelKind.Microphone);
        float[] remoteAudio = ReadStored(call, AudioChannelKind.Loopback);
        // The decoded length in seconds must match the 3.2-second source to two decimal places,
        // which shows the stored file keeps the source timeline.
        Assert.Equal(3.2, micAudio.Length / (double)RecordingRun.Rate, 2);
        StoredUtterance remote = lines[1];
        // The loopback file is loud over the remote line's time span, while the microphone file
        // stays near silent there. This proves the two channels are stored apart and aligned to
        // the same timeline.
        Assert.True(Rms(remoteAudio, remote.Start, remote.End) > 0.2);
        Assert.True(Rms(micAudio, remote.Start, remote.End) < 0.01);

        // Файлы транскрипта: те же реплики.
        string markdown = File.ReadAllText(Path.Combine(outputDirectory, SessionOutput.MarkdownFileName));
        Assert.All(call.Utterances, line => Assert.Contains(line.Text, markdown));
        // One JSONL record per utterance: three tones give exactly three lines containing the
        // quoted utterance key.
        Assert.Equal(3, File.ReadLines(Path.Combine(outputDirectory, SessionOutput.JsonlFileName)).Count(line => line.Contains("\"utterance\"")));
    }

    [Fact]
    public async Task ClockJumps_RaiseCaptureOverflowAndDiscontinuityWarnings()
    {
        await using RecordingRun run = await RecordingRun.CreateAsync();
        string mic = RecordingRun.WriteWav(Path.Combine(run.Root, "mic.wav"), 3.1, (1.6, MeHertz, 0.54));
        string loopback = RecordingRun.WriteWav(Path.Combine(run.Root, "loopback.wav"), 3.1, (2.3, RemoteHertz, 0.72));
        // Файлы в реальном времени, как у отладочной подмены звука. Через 0,2 с процесс стоял 0,9 с: файлы
        // отдают накопленное пачкой в очередь захвата на один пакет. Через 0,5 с машина «спала» 8 с.
        var clock = new JumpingClock((0.2, 0.9), (0.5, 8));

        // A capture queue of capacity one cannot absorb the burst that the real-time sources push
        // after the first jump, so an overflow warning must appear.
        var (sessionId, _, events) = await run.RecordAsync(RecordingRun.WavSources(mic, loopback, realTime: true, clock), clock,
            new TranscriptionSessionOptions { Queues = new QueueOptions { CaptureQueueCapacity = 1 } });

        PipelineWarning[] warnings = events.OfType<PipelineWarning>().ToArray();
        Assert.Contains(warnings, warning => warning.Code == PipelineWarningCode.CaptureOverflow);
        Assert.Equal([AudioChannelKind.Microphone, AudioChannelKind.Loopback],
            warnings.Where(warning => warning.Code == PipelineWarningCode.TimelineDiscontinuity).Select(warning => warning.Channel!.Value).Order());
        StoredSession call = await run.Store.GetSessionAsync(sessionId, includeEvents: true, CancellationToken.None);
        // The same two warnings must also be persisted as session events with the snake-case code.
        Assert.Equal(2, call.Events.Count(stored => stored.Kind == StoredEventKind.Warning && stored.Code == "timeline_discontinuity"));
        // Звук файлов после «сна» продолжается с того же места, но на шкале ложится после разрыва.
        Assert.All(call.Utterances, line => Assert.True(line.Start > TimeSpan.FromSeconds(9)));
    }

    [Fact]
    public async Task Retranscription_ReplacesLinesOfOneChannelFromStoredAudio()
    {
        await using RecordingRun run = await RecordingRun.CreateAsync();
        string mic = RecordingRun.WriteWav(Path.Combine(run.Root, "mic.wav"), 2.5, (0.3, MeHertz, 0.54));
        // Звук собрания — стерео 48 кГц: источник сводит его в моно 16 кГц.
        string loopback = RecordingRun.WriteWav(Path.Combine(run.Root, "loopback.wav"), 48_000, 2, 2.5, (1.0, RemoteHertz, 0.72));
        var (sessionId, _, _) = await run.RecordAsync(RecordingRun.WavSources(mic, loopback, realTime: false, TimeProvider.System), TimeProvider.System);
        // Пользователь поправил обе реплики; перераспознаётся только канал собеседника.
        foreach (StoredUtterance line in (await run.Store.GetSessionAsync(sessionId)).Utterances)
        {
            // Each line gets the text "правка " plus its channel name, for example "правка
            // Microphone", which the final assertion expects unchanged on the microphone line.
            await run.Store.EditUtteranceAsync(sessionId, line.Sequence, "правка " + line.Channel, line.Text, CancellationToken.None);
        }

        // A snapshot taken after editing, used to prove that the microphone line survives
        // retranscription field for field.
        StoredSession before = await run.Store.GetSessionAsync(sessionId);

        // Как в программе: с авторазметкой собеседников движком диаризации.
        LoadedDiarizer diarizer = await DiarizationStep.LoadSherpaAsync(run.Models, new SpeakerDiarizerOptions(), NullLoggerFactory.Instance, CancellationToken.None);
        // The runner reads the stored channel audio from the store, recognizes it with the run's
        // engine and labels speakers with the loaded diarizer.
        var runner = new RetranscriptionRunner(run.Store, run.Engine, NullLoggerFactory.Instance, diarizer: diarizer.Engine);
        RetranscriptionResult result = await runner.RetranscribeAsync(sessionId,
            new RetranscriptionOptions(RetranscriptionTargetChannel.Loopback), null, CancellationToken.None);
        // The runner does not dispose the diarizer it was given, so the test releases both the
        // diarization engine and the embedder afterwards.
        await diarizer.Engine!.DisposeAsync();
        await diarizer.Embedder!.DisposeAsync();

        // Канал собеседника распознан заново по сохранённому звуку, реплика микрофона с правкой не тронута.
        Assert.Equal((1, 1, 2.5), (result.TotalUtterances, result.TotalSpeakers, Math.Round(result.AudioDuration.TotalSeconds, 1)));
        StoredSession after = await run.Store.GetSessionAsync(sessionId);
        // Реплики созвона заново пронумерованы по времени.
        Assert.Equal([AudioChannelKind.Microphone, AudioChannelKind.Loopback], after.Utterances.OrderBy(line => line.Sequence).Select(line => line.Channel));
        StoredUtterance mine = after.Utterances.Single(line => line.Channel == AudioChannelKind.Microphone);
        StoredUtterance remote = after.Utterances.Single(line => line.Channel == AudioChannelKind.Loopback);
        // Record equality with only Sequence set to 1 shows that the text, timing and edit stamp
        // of the microphone line are kept as they were.
        Assert.Equal(before.Utterances.Single(line => line.Channel == AudioChannelKind.Microphone) with { Sequence = 1 }, mine);
        // The remote line carries fresh recognizer text with no edit stamp, so the earlier edit is
        // discarded, and it still starts at 1.0 s after resampling from 48 kHz.
        Assert.Equal(("правка Microphone", (Recognize(run, RemoteHertz, 0.72), (DateTimeOffset?)null, 1.0)),
            (mine.Text, (remote.Text, remote.EditedAt, Math.Round(remote.Start.TotalSeconds, 1))));
    }

    [Fact]
    public async Task Preparation_FailsOnModelFileGoneAfterCheckAndOnNonWavFakeAudio()
    {
        await using RecordingRun run = await RecordingRun.CreateAsync();
        // The file is removed after the run's models were already checked, so only the engine load
        // can notice that it is gone.
        File.Delete(run.Models.GetFilePath(ModelCatalog.SileroVadV4, "silero_vad.onnx"));
        await Assert.ThrowsAsync<SpeechEngineException>(() =>
            SherpaSpeechEngine.LoadAsync(run.Models, new SpeechEngineOptions(), NullLoggerFactory.Instance, CancellationToken.None));

        string notWav = Path.Combine(run.Root, "notes.wav");
        // A text file with a .wav name must be rejected already in the constructor, before any
        // reading starts.
        File.WriteAllText(notWav, "не звук");
        Assert.Throws<InvalidDataException>(() =>
            new WaveFileSource(notWav, AudioChannelKind.Microphone, new WaveFileSourceOptions { RealTime = true }, TimeProvider.System));
    }

    private static string Recognize(RecordingRun run, double hertz, double seconds) =>
        run.Engine.Recognizer.Recognize([.. new float[4000], .. RecordingRun.Tone(hertz, seconds), .. new float[4000]]).Text;

    private static float[] ReadStored(StoredSession call, AudioChannelKind channel)
    {
        // The stored Ogg Opus file is decoded with the same reader that retranscription uses.
        using var reader = RetranscriptionAudioReader.Open(call.Audio.Single(file => file.Channel == channel).FullPath);
        var samples = new float[reader.TotalSamples];
        // A single Read call must fill the whole buffer, so a short read fails the test here
        // rather than skewing the RMS later.
        Assert.Equal(samples.Length, reader.Read(samples));
        return samples;
    }

    private static double Rms(float[] samples, TimeSpan from, TimeSpan to)
    {
        // The slice starts at the sample index of from and spans the duration in samples,
        // truncated by the int casts. For the 1.0–1.72 s line it covers Rate samples onward, 0.72
        // × Rate long.
        var part = samples.AsSpan((int)(from.TotalSeconds * RecordingRun.Rate), (int)((to - from).TotalSeconds * RecordingRun.Rate));
        double sum = 0;
        foreach (float sample in part) sum += sample * sample;
        return Math.Sqrt(sum / part.Length);
    }

    /// <summary>Часы, которые через заданное время от создания переводятся вперёд: процесс стоял или машина спала.</summary>
    private sealed class JumpingClock(params (double After, double By)[] jumps) : TimeProvider
    {
        /// <summary>
        /// The start time is taken once at construction, so jump offsets are measured from when the
        /// clock was created.
        /// </summary>
        private readonly long _start = Stopwatch.GetTimestamp();

        public override long GetTimestamp()
        {
            long now = Stopwatch.GetTimestamp();
            double elapsed = (now - _start) / (double)Stopwatch.Frequency;
            // The sum of every jump whose delay has elapsed is added, converted to ticks. At 0.3 s
            // this adds 0.9 s, and from 0.5 s on it adds 8.9 s. Only GetTimestamp is shifted; the
            // other members come from the base TimeProvider.
            return now + (long)(jumps.Where(jump => elapsed >= jump.After).Sum(jump => jump.By) * Stopwatch.Frequency);
        }
    }
}
