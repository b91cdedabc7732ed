using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using torraVik.Core.Audio;

namespace torraVik.Core.Transcription.Retranscription;

/// <summary>
/// Одна реплика повторной транскрибации: канал, временные границы (мс), текст
/// и опциональный PCM-буфер.
/// </summary>
/// <param name="Channel">Аудиоканал реплики.</param>
/// <param name="StartMs">Начало реплики в миллисекундах от начала записи.</param>
/// <param name="EndMs">Конец реплики в миллисекундах.</param>
/// <param name="Text">Текст реплики.</param>
/// <param name="AudioSamples">Опциональный PCM-буфер float32 моно (−1..1), 16 кГц.</param>
public sealed record RetranscribedUtterance(
    AudioChannelKind Channel,
    long StartMs,
    long EndMs,
    string Text,
    float[]? AudioSamples = null)
{
    /// <summary>
    /// Опциональный номер кластера.
    /// </summary>
    public int? Cluster { get; init; }
}

/// <summary>
/// Итеративное чтение аудиофайла в формате 16-кГц моно float-PCM (−1..1) для подачи в VAD/ASR
/// повторного прогона. Не хранит весь файл в памяти: чтение идёт последовательно порциями.
///
/// Поддерживаемые форматы:
/// - Ogg Opus (.opus, .ogg) — обёртывается <see cref="OggOpusReader"/>.
/// - WAV PCM (.wav) — обёртывается <see cref="WaveFileReader"/> + ресэмплинг/подмешивание.
///
/// Все ошибки ввода-вывода оборачиваются в <see cref="RetranscriptionException"/> с
/// соответствующим кодом: <see cref="RetranscriptionErrorCode.AudioFileNotFound"/> при
/// отсутствии файла, <see cref="RetranscriptionErrorCode.AudioCorrupted"/> при
/// неподдерживаемом формате или повреждении данных.
/// </summary>
public sealed class RetranscriptionAudioReader : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Размер порции чтения по умолчанию: 120 мс при 16 кГц (1920 сэмплов).
    /// </summary>
    public const int DefaultChunkSamples = 1920;

    /// <summary>
    /// After construction exactly one of _opusReader and _waveReader is set, and _sampleProvider is
    /// set only together with _waveReader.
    /// </summary>
    private readonly string _path;
    private readonly OggOpusReader? _opusReader;
    private readonly WaveFileReader? _waveReader;
    private readonly ISampleProvider? _sampleProvider;
    private bool _disposed;

    /// <summary>
    /// Инициализирует читатель и определяет формат файла по расширению или заголовку.
    /// </summary>
    /// <param name="path">Путь к аудиофайлу.</param>
    /// <param name="chunkSamples">Размер порции чтения в сэмплах 16 кГц.</param>
    /// <exception cref="ArgumentException"><paramref name="path"/> равен null, пуст или содержит только пробелы.</exception>
    /// <exception cref="RetranscriptionException">Файл не найден, неподдерживаемый формат или повреждён.</exception>
    public RetranscriptionAudioReader(string path, int chunkSamples = DefaultChunkSamples)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkSamples);

        _path = path;
        ChunkSamples = chunkSamples;

        // Проверяем существование файла
        if (!File.Exists(path))
        {
            throw new RetranscriptionException(
                RetranscriptionErrorCode.AudioFileNotFound,
                $"Аудиофайл не найден: {path}");
        }

        // Читаем до 512 первых байт файла, чтобы определить формат по магическим байтам.
        byte[] header;

        try
        {
            using FileStream probe = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            long fileLength = probe.Length;

            // Пустой файл сразу отвергается как повреждённый.
            if (fileLength == 0)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Аудиофайл пуст (0 байт): {path}");
            }

            // The cast is in range because the length is capped at 512. If the file shrinks
            // between Length and ReadExactly, the EndOfStreamException falls to the generic catch
            // and becomes AudioCorrupted.
            header = new byte[(int)Math.Min(fileLength, 512L)];
            probe.ReadExactly(header);
        }
        catch (RetranscriptionException)
        {
            // Rethrown as is, so the empty-file error keeps its AudioCorrupted code and message
            // instead of being rewrapped by the generic catch below.
            throw;
        }
        catch (FileNotFoundException ex)
        {
            throw new RetranscriptionException(
                RetranscriptionErrorCode.AudioFileNotFound,
                $"Аудиофайл не найден: {path}",
                ex);
        }
        catch (DirectoryNotFoundException ex)
        {
            throw new RetranscriptionException(
                RetranscriptionErrorCode.AudioFileNotFound,
                $"Каталог аудиофайла не найден: {path}",
                ex);
        }
        catch (Exception ex)
        {
            throw new RetranscriptionException(
                RetranscriptionErrorCode.AudioCorrupted,
                $"Ошибка открытия аудиофайла: {path}",
                ex);
        }

        string extension = System.IO.Path.GetExtension(path);

        // Определяем формат: по расширению или по магическим байтам
        bool isOgg = (extension.Equals(".opus", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase))
            || (header.Length >= 4
            && header.AsSpan(0, 4).SequenceEqual("OggS"u8));

        bool isWav = extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)
            || (header.Length >= 12
            && header.AsSpan(0, 4).SequenceEqual("RIFF"u8)
            && header.AsSpan(8, 4).SequenceEqual("WAVE"u8));

        // Ogg is tested before WAV, so a file matching both (e.g. a .wav that starts with OggS) is
        // read as Ogg.
        if (isOgg)
        {
            try
            {
                _opusReader = OggOpusReader.Open(path);

                // Если число сэмплов неизвестно (-1), длительность берётся из OggOpusFileInfo,
                // иначе считаем 0.
                if (_opusReader.TotalSamples >= 0)
                {
                    TotalSamples = _opusReader.TotalSamples;
                    // One tick is 100 ns, so a 16 kHz sample lasts 10 000 000 / 16 000 = 625
                    // ticks. For example, 16 000 samples give 10 000 000 ticks, which is 1 s.
                    TotalDuration = TimeSpan.FromTicks(TotalSamples * 625L);
                }
                else
                {
                    OggOpusInspection inspection = OggOpusFileInfo.Inspect(path);
                    TotalDuration = inspection.Duration ?? TimeSpan.Zero;
                    // For example, 2.5 s gives 40 000 samples. When the inspection finds no
                    // duration, both values stay zero.
                    TotalSamples = (long)Math.Round(TotalDuration.TotalSeconds * 16000d);
                }
            }
            catch (InvalidDataException ex)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Файл Ogg Opus повреждён: {path}",
                    ex);
            }
            catch (Exception ex) when (ex is not RetranscriptionException)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Не удалось прочитать Ogg Opus «{path}»: {ex.Message}",
                    ex);
            }
        }
        else if (isWav)
        {
            try
            {
                _waveReader = new WaveFileReader(path);
                WaveFormat format = _waveReader.WaveFormat;

                // Поддерживаем 1..2 канала PCM, приводим к 16 кГц mono float.
                if (format.Channels is < 1 or > 2)
                {
                    // Thrown only so that the NotSupportedException catch below maps it to
                    // AudioCorrupted with the channel count in the message.
                    throw new NotSupportedException(
                        $"Поддерживаются WAV с одним или двумя каналами, в «{path}» их {format.Channels}.");
                }

                ISampleProvider provider = _waveReader.ToSampleProvider();

                if (format.Channels == 2)
                {
                    // Mixing down to mono before resampling, so the resampler works on a single
                    // channel.
                    provider = new StereoToMonoSampleProvider(provider);
                }

                if (format.SampleRate != 16000)
                {
                    provider = new WdlResamplingSampleProvider(provider, 16000);
                }

                _sampleProvider = provider;
                TotalDuration = _waveReader.TotalTime;
                // Computed from the source duration at the output rate of 16 kHz, not from the
                // source sample count.
                TotalSamples = (long)Math.Round(TotalDuration.TotalSeconds *
                    16000d);
            }
            catch (InvalidDataException ex)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Файл WAV повреждён: {path}",
                    ex);
            }
            catch (FormatException ex)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Файл WAV имеет некорректный формат: {path}",
                    ex);
            }
            catch (NotSupportedException ex)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Формат WAV не поддерживается: {path} ({ex.Message})",
                    ex);
            }
            catch (Exception ex) when (ex is not RetranscriptionException)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Не удалось прочитать WAV «{path}»: {ex.Message}",
                    ex);
            }
        }
        else
        {
            // Формат не распознан ни по расширению, ни по заголовку.
            throw new RetranscriptionException(
                RetranscriptionErrorCode.AudioCorrupted,
                $"Неподдерживаемый или повреждённый формат аудиофайла: {path}");
        }
    }

    /// <summary>
    /// Путь к аудиофайлу.
    /// </summary>
    public string Path => _path;

    /// <summary>
    /// Размер порции чтения в сэмплах 16 кГц.
    /// </summary>
    public int ChunkSamples { get; }

    /// <summary>
    /// Частота дискретизации возвращаемого потока (всегда 16 000 Гц).
    /// </summary>
    public int SampleRate => 16000;

    /// <summary>
    /// Число аудиоканалов в возвращаемом потоке (всегда 1 — моно).
    /// </summary>
    public int Channels => 1;

    /// <summary>
    /// Текущая позиция в сэмплах 16 кГц от начала файла (0..TotalSamples).
    /// </summary>
    public long PositionSamples { get; private set; }

    /// <summary>
    /// Текущая позиция в миллисекундах от начала файла (округляется).
    /// </summary>
    public long PositionMs => (long)Math.Round(PositionSamples * 1000.0 / SampleRate);

    /// <summary>
    /// Текущая позиция как <see cref="TimeSpan"/> от начала файла.
    /// </summary>
    public TimeSpan Position => TimeSpan.FromTicks(PositionSamples * 625L);

    /// <summary>
    /// Общая длительность файла.
    /// </summary>
    public TimeSpan TotalDuration { get; }

    /// <summary>
    /// Общее число сэмплов 16 кГц моно в файле.
    /// </summary>
    public long TotalSamples { get; }

    /// <summary>
    /// Открывает файл и создаёт читатель с указанным размером порции чтения.
    /// </summary>
    /// <param name="path">Путь к аудиофайлу.</param>
    /// <param name="chunkSamples">Размер порции чтения в сэмплах 16 кГц.</param>
    /// <returns>Инициализированный экземпляр <see cref="RetranscriptionAudioReader"/>.</returns>
    /// <exception cref="ArgumentException"><paramref name="path"/> равен null, пуст или содержит только пробелы.</exception>
    /// <exception cref="RetranscriptionException">Файл не найден, неподдерживаемый формат или повреждён.</exception>
    public static RetranscriptionAudioReader Open(string path, int chunkSamples = DefaultChunkSamples)
    {
        return new RetranscriptionAudioReader(path, chunkSamples);
    }

	/// <summary>
	/// Синхронно читает следующую порцию аудио в <paramref name="destination"/>.
	/// Заполняет буфер до исчерпания файла или до заполнения буфера (не обязательно полностью).
	/// Сэмплы WAV проходят через <see cref="PcmConverter"/> для очистки значений.
	/// </summary>
	/// <param name="destination">Целевой буфер для записи сэмплов.</param>
	/// <returns>Число записанных сэмплов (0 при достижении конца файла).</returns>
	/// <exception cref="ObjectDisposedException">Читатель освобождён.</exception>
	/// <exception cref="RetranscriptionException">Ошибка чтения или декодирования.</exception>
    public int Read(Span<float> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (destination.IsEmpty)
        {
            return 0;
        }

        int totalRead = 0;

        // A short read from the decoder does not end the call: reading repeats until the buffer is
        // full or the source returns 0.
        while (totalRead < destination.Length)
        {
            Span<float> remaining = destination[totalRead..];
            int read;

            try
            {
                if (_opusReader is not null)
                {
                    read = _opusReader.Read(remaining);
                }
                else if (_sampleProvider is not null)
                {
                    read = _sampleProvider.Read(remaining);
                    for (int i = 0; i < read; i++)
                    {
                        // Only the WAV path is sanitized; Opus samples are passed through
                        // unchanged.
                        remaining[i] = PcmConverter.Sanitize(remaining[i]);
                    }
                }
                else
                {
                    // Не должно происходить, т.к. конструктор всегда инициализирует один из ридеров.
                    read = 0;
                }
            }
            catch (InvalidDataException ex)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Ошибка декодирования аудиоданных в «{_path}»: {ex.Message}",
                    ex);
            }
            catch (Exception ex) when (ex is not RetranscriptionException)
            {
                throw new RetranscriptionException(
                    RetranscriptionErrorCode.AudioCorrupted,
                    $"Ошибка чтения аудиоданных в «{_path}»: {ex.Message}",
                    ex);
            }

            if (read <= 0)
            {
                break;
            }

            totalRead += read;
        }

        // Advanced once after the loop, so if an exception is thrown mid-loop the position stays
        // unchanged even though some samples were already written.
        PositionSamples += totalRead;

        return totalRead;
    }

    /// <summary>
    /// Асинхронно читает следующую порцию аудио в указанный буфер памяти.
    /// Семантика идентична <see cref="Read(Span{float})"/>: заполняет буфер до исчерпания
    /// файла или до заполнения буфера.
    /// </summary>
    /// <param name="buffer">Целевой буфер памяти для записи сэмплов.</param>
    /// <param name="cancellationToken">Токен отмены асинхронной операции.</param>
    /// <returns>Задача с числом записанных сэмплов (0 при достижении конца файла).</returns>
    /// <exception cref="ObjectDisposedException">Читатель освобождён.</exception>
    /// <exception cref="OperationCanceledException">Операция отменена через <paramref name="cancellationToken"/>.</exception>
    /// <exception cref="RetranscriptionException">Ошибка чтения или декодирования.</exception>
    public Task<int> ReadChunkAsync(
        Memory<float> buffer,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only on entry; the read itself runs synchronously and the task
        // is already completed when returned.
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (buffer.IsEmpty)
        {
            return Task.FromResult(0);
        }

        int count = Read(buffer.Span);

        return Task.FromResult(count);
    }

    /// <summary>
    /// Асинхронно читает и возвращает следующую порцию аудио фиксированного размера.
    /// Для чтения файла постепенно (итератор) используйте
    /// <see cref="ReadChunkAsync(Memory{float},CancellationToken)"/> с переиспользуемым
    /// буфером чтобы избежать аллокаций на каждой итерации.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены асинхронной операции.</param>
    /// <returns>Заполненный сэмплами буфер, или null при достижении конца файла.</returns>
    /// <exception cref="ObjectDisposedException">Читатель освобождён.</exception>
    /// <exception cref="OperationCanceledException">Операция отменена через <paramref name="cancellationToken"/>.</exception>
    /// <exception cref="RetranscriptionException">Ошибка чтения или декодирования.</exception>
    public async Task<float[]?> ReadChunkAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Uninitialized memory is acceptable here because only the first read elements ever leave
        // this method.
        float[] buffer = GC.AllocateUninitializedArray<float>(ChunkSamples);
        int read = await ReadChunkAsync(buffer, cancellationToken).ConfigureAwait(false);

        if (read <= 0)
        {
            return null;
        }

        // A full chunk is returned without copying. A short final chunk is copied so that the
        // array length equals the number of samples read.
        return read == buffer.Length
            ? buffer
            : buffer.AsSpan(0, read).ToArray();
    }

    /// <summary>
    /// Освобождает ресурсы чтения, закрывает файловые дескрипторы.
    /// Последующие вызовы игнорируются.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the readers are disposed, so a repeated call returns early and
        // never disposes them twice.
        _disposed = true;

        _opusReader?.Dispose();
        _waveReader?.Dispose();
    }

    /// <summary>
    /// Асинхронно освобождает ресурсы чтения (делегирует синхронной версии).
    /// </summary>
    /// <returns>Завершённая задача.</returns>
    public ValueTask DisposeAsync()
    {
        Dispose();

        return ValueTask.CompletedTask;
    }
}
