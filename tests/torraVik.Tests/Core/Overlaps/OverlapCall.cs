using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Overlaps;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Overlaps;

/// <summary>
/// Сохранённый созвон, в котором двое говорят одновременно: голос А — низкий (гармоники 150 Гц до 900 Гц),
/// голос Б — высокий (гармоники 250 Гц от 2250 Гц). Реплики собеседников: №2 — А, №3 — Б, №4 — А, и в её
/// середине 1,2 с звучит Б. Рядом — файлы моделей разметки и обработки: модель разделения — маленький ONNX-граф,
/// который тест пишет сам (низкие частоты — первый голос, высокие — второй).
/// </summary>
internal sealed class OverlapCall : IAsyncDisposable
{
    /// <summary>
    /// Sample rate of the test track. A time in seconds maps to a sample index as seconds × Rate,
    /// for example 6 s → 96,000, and the 320 samples of the envelope in Add are 20 ms.
    /// </summary>
    private const int Rate = 16_000;
    private static readonly TimeSpan Length = TimeSpan.FromSeconds(10);

    /// <summary>Реплики собеседников: номер, начало и конец в секундах, голос.</summary>
    private static readonly (long Sequence, double Start, double End, int Voice)[] RemoteLines =
        [(2, 1, 3, 0), (3, 3.5, 5.5, 1), (4, 6, 9, 0)];

    private OverlapCall(string root, SessionStore store, long sessionId, IReadOnlyList<ModelSpec> models)
    {
        Root = root;
        Store = store;
        SessionId = sessionId;
        Models = models;
    }

    public string Root { get; }
    public SessionStore Store { get; }
    public long SessionId { get; }
    public IReadOnlyList<ModelSpec> Models { get; }
    public string ModelsRoot => Path.Combine(Root, "models");

    /// <param name="bothAtOnce">Голос Б звучит и посреди реплики №4; иначе голоса звучат только по очереди.</param>
    public static async Task<OverlapCall> CreateAsync(bool bothAtOnce = true)
    {
        string root = Directory.CreateTempSubdirectory("torraVik-overlaps-").FullName;
        var store = await SessionStore.OpenAsync(new SessionStoreOptions { RootDirectory = root }, TimeProvider.System, NullLoggerFactory.Instance, default);
        var recorder = await store.BeginSessionAsync(NewSession.DefaultInfo,
            new SessionRecordingOptions { SaveAudio = true, Diarization = DiarizationMode.Capture }, default);
        // The track is 10 s × 16,000 = 160,000 samples. The voices are summed into it, so
        // overlapping segments add together.
        var remote = new float[(int)(Length.TotalSeconds * Rate)];
        foreach (var (_, start, end, voice) in RemoteLines)
            Add(remote, voice, start, end);
        if (bothAtOnce)
            Add(remote, 1, 7, 8.2);
        Write(Path.Combine(recorder.AudioDirectory!, StoredAudioFormat.FileName(AudioChannelKind.Loopback)), remote);
        // The microphone track is silence of the same length, so all speech is on the loopback
        // channel.
        Write(Path.Combine(recorder.AudioDirectory!, StoredAudioFormat.FileName(AudioChannelKind.Microphone)), new float[remote.Length]);
        var models = WriteModels(Path.Combine(root, "models"));
        // Текст реплик — то, что распознал движок записи по звуку реплики.
        var check = await VerifyAsync(models, Path.Combine(root, "models"), default);
        using var speech = await SherpaSpeechEngine.LoadAsync(check.Transcription!, new SpeechEngineOptions(), NullLoggerFactory.Instance, default);
        await using (recorder)
        {
            await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), default);
            foreach (var (sequence, start, end, _) in RemoteLines)
            {
                var text = speech.Recognizer.Recognize(remote[(int)(start * Rate)..(int)(end * Rate)]).Text;
                var utterance = new Utterance(sequence, AudioChannelKind.Loopback, SpeakerRole.Remote, TimeSpan.FromSeconds(start),
                    TimeSpan.FromSeconds(end), text, TimeSpan.FromMilliseconds(100));
                // The event is timestamped at the end of the utterance, when recognition would
                // have finished.
                await recorder.WriteAsync(new UtteranceRecognized(TimeSpan.FromSeconds(end), utterance), default);
            }
            await recorder.WriteAsync(new SessionStateChanged(Length, SessionState.Stopped), default);
            await recorder.CompleteAsync(Length, default);
        }

        return new OverlapCall(root, store, recorder.SessionId, models);
    }

    /// <summary>Размечает созвон и строит список спорных моментов поиском по сохранённому звуку.</summary>
    public async Task<OverlapScanResult> DiarizeAndScanAsync()
    {
        // The diarizer is given only the specs the catalog requires for diarization. The other
        // test models are not checked here.
        var verified = await new ModelVerifier().VerifyAsync(ModelsRoot,
            [.. Models.Where(model => ModelCatalog.RequiredForDiarization.Any(spec => spec.Id == model.Id))], default);
        await using var engine = await SherpaSpeakerDiarizer.LoadAsync(verified.Models, new SpeakerDiarizerOptions(), NullLoggerFactory.Instance, default);
        var diarizer = new SessionDiarizer(Store, engine, NullLoggerFactory.Instance);
        await diarizer.DiarizeAsync(SessionId, new DiarizationOptions(), null, default);
        // Созвон размечен до появления списка спорных моментов: список строит поиск.
        Sql("DELETE FROM session_overlaps");
        Sql("DELETE FROM overlap_moments");
        return await diarizer.ScanOverlapsAsync(SessionId, new DiarizationOptions(), null, default);
    }

    /// <summary>Проверка моделей обработки, как её делает исполнитель, но по спецификациям файлов теста.</summary>
    public Task<OverlapModelCheck> VerifyModelsAsync(string modelsRoot, CancellationToken cancellationToken) =>
        VerifyAsync(Models, modelsRoot, cancellationToken);

    private static Task<OverlapModelCheck> VerifyAsync(IReadOnlyList<ModelSpec> models, string modelsRoot, CancellationToken cancellationToken) =>
        OverlapModelCheck.VerifyAsync((specs, token) => new ModelVerifier().VerifyAsync(modelsRoot,
            [.. specs.Select(spec => models.SingleOrDefault(model => model.Id == spec.Id) ?? spec)], token), cancellationToken);

    public async Task<OverlapEngines> LoadEnginesAsync()
    {
        var models = await VerifyModelsAsync(ModelsRoot, default);
        return await OverlapEngines.LoadAsync(models.Transcription!, models.Embedding!, models.Separation!,
            new OverlapProcessingOptions { Threads = 1 }, NullLoggerFactory.Instance, default);
    }

    public async Task<StoredOverlapMoment[]> MomentsAsync() =>
        [.. (await Store.GetSessionAsync(SessionId)).Overlaps?.Moments ?? []];

    public void Sql(string sql)
    {
        // With pooling off, disposing the connection really closes the database file, so nothing
        // stays open when the directory is deleted.
        using var connection = new SqliteConnection($"Data Source={Store.DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public async ValueTask DisposeAsync()
    {
        // Order matters: the store is closed first, then pooled connections are released, and only
        // then can the database file be deleted with the directory.
        await Store.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>Голос А — гармоники 150 Гц с 1-й по 6-ю, голос Б — гармоники 250 Гц с 9-й по 14-ю.</summary>
    private static void Add(float[] track, int voice, double start, double end)
    {
        // Voice A has harmonics 150–900 Hz with level 0.2/k (0.2 at 150 Hz, about 0.033 at 900
        // Hz). Voice B has harmonics 2250–3500 Hz, each at 0.07. The two sit on opposite sides of
        // the 1.5 kHz cutoff of LowPass.
        var (pitch, first, last, level) = voice == 0 ? (150.0, 1, 6, 0.2) : (250.0, 9, 14, 0.07);
        int from = (int)(start * Rate), to = (int)(end * Rate);
        for (var i = from; i < to; i++)
        {
            // Нарастание и спад по 20 мс: без щелчка на краях.
            var envelope = Math.Min(1, Math.Min(i - from, to - i) / 320.0);
            // The phase comes from the absolute sample index, so a voice added in two separate
            // calls stays in phase across them.
            var phase = 2 * Math.PI * pitch * i / Rate;
            for (var k = first; k <= last; k++)
                track[i] += (float)(envelope * level * Math.Sin(k * phase) / (voice == 0 ? k : 1));
        }
    }

    private static void Write(string path, float[] samples)
    {
        // CreateNew fails if the file already exists, so each track is written once.
        using var writer = new OggOpusWriter(path, static target => new FileStream(target, FileMode.CreateNew, FileAccess.Write));
        writer.WriteSamples(samples);
        writer.Complete();
    }

    /// <summary>Файлы моделей обработки по путям каталога; спецификации — с их настоящими размером и SHA-256.</summary>
    private static IReadOnlyList<ModelSpec> WriteModels(string modelsRoot) =>
        [.. ModelCatalog.RequiredForOverlapProcessing.Concat(ModelCatalog.RequiredForTranscription).Concat(ModelCatalog.RequiredForDiarization)
            .Select(spec => spec with
            {
                Files = [.. spec.Files.Select(file =>
                {
                    string path = Path.Combine(modelsRoot, spec.RelativeDirectory, file.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Only the separation model gets a real graph. The other files are short text,
                    // so each Id has different bytes and a different hash.
                    byte[] content = spec == ModelCatalog.MossFormer2Ss16k ? SeparationModel.Build() : Encoding.UTF8.GetBytes("тестовая модель " + spec.Id);
                    File.WriteAllBytes(path, content);
                    // The spec records the written length and lowercase hex SHA-256, so the
                    // verifier accepts exactly these files.
                    return new ModelFileSpec(file.RelativePath, content.Length, Convert.ToHexStringLower(SHA256.HashData(content)));
                })],
            })];

    /// <summary>Фильтр нижних частот (срез 1,5 кГц, 63 отсчёта, окно Хэмминга): им делит голоса модель разделения теста.</summary>
    internal static float[] LowPass()
    {
        const int Taps = 63;
        var kernel = new float[Taps];
        for (var n = 0; n < Taps; n++)
        {
            // x runs from −31 to 31, which centres the kernel so the filter adds no shift beyond
            // the symmetric padding.
            var x = n - Taps / 2;
            // The cutoff per sample is 2π·1500/16,000 ≈ 0.589 rad. The limit of sin(x)/x at x = 0
            // is 1.
            var sinc = x == 0 ? 1 : Math.Sin(2 * Math.PI * 1500.0 / Rate * x) / (2 * Math.PI * 1500.0 / Rate * x);
            kernel[n] = (float)(sinc * (0.54 - 0.46 * Math.Cos(2 * Math.PI * n / (Taps - 1))));
        }
        var sum = kernel.Sum();
        // Normalising to a sum of 1 gives unity gain at DC. The low band passes at its own level,
        // and Sub(x, low) leaves only the high part.
        return [.. kernel.Select(value => value / sum)];
    }
}
