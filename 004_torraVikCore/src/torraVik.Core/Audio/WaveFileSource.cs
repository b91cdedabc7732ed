using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace torraVik.Core.Audio;

/// <summary>
/// Источник одного канала из WAV-файла: замена устройства для отладочной подмены звука (FakeAudioSetup)
/// и для прогонов записи без звуковых устройств. Файл любой частоты с одним или двумя каналами приводится
/// к моно 16 кГц и отдаётся пакетами по 10 мс, как период буфера устройства.
/// <para>
/// В реальном времени (<see cref="AudioSourceTiming.Live"/>) пакет уходит, когда его звук «записан» по часам
/// <see cref="TimeProvider"/>, через <see cref="IAudioSink.TryWriteAudio"/> с меткой начала пакета на шкале
/// <see cref="AudioTimestamp"/>, как у захвата устройства. Опоздание до <see cref="MaxCatchUp"/> наверстывается
/// пачкой пакетов; большее устройство потеряло бы: метки перескакивают на текущее время, а звук файла
/// продолжается с места остановки. Без реального времени (<see cref="AudioSourceTiming.Virtual"/>) пакеты
/// идут через <see cref="IAudioSink.WriteAudioAsync"/> с меткой-позицией от нуля, с ожиданием места в очереди.
/// </para>
/// Конец файла, остановка или ошибка чтения завершают источник одним <see cref="IAudioSink.ReportCompleted"/>.
/// </summary>
public sealed class WaveFileSource : IAudioSource
{
    private const int SampleRate = 16_000;
    private const long TicksPerSample = TimeSpan.TicksPerSecond / SampleRate; // 625 × 100 нс
    private const int PacketSamples = SampleRate / 100; // 10 мс

    /// <summary>Опоздание по часам, которое источник наверстывает, а не теряет.</summary>
    private static readonly TimeSpan MaxCatchUp = TimeSpan.FromSeconds(1);

    private readonly string _path;
    private readonly WaveFileSourceOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly WaveFileReader _reader;
    private readonly ISampleProvider _samples;
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _gate = new();
    private IAudioSink? _sink;
    private Task _pump = Task.CompletedTask;
    private int _completed;
    private bool _disposed;

    /// <summary>Открывает файл; формат проверяется сразу.</summary>
    /// <exception cref="FileNotFoundException">Файла нет.</exception>
    /// <exception cref="InvalidDataException">Файл не WAV или в нём больше двух каналов.</exception>
    public WaveFileSource(string path, AudioChannelKind channel, WaveFileSourceOptions options, TimeProvider timeProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _path = path;
        _options = options;
        _timeProvider = timeProvider;
        Channel = channel;
        try
        {
            _reader = new WaveFileReader(path);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException($"Файл не читается как WAV: {path} ({exception.Message})", exception);
        }

        try
        {
            var format = _reader.WaveFormat;
            if (format.Channels is < 1 or > 2)
            {
                throw new InvalidDataException(
                    $"Поддерживаются WAV с одним или двумя каналами, в «{path}» их {format.Channels}.");
            }

            var provider = _reader.ToSampleProvider();
            if (format.Channels == 2)
            {
                provider = new StereoToMonoSampleProvider(provider);
            }

            if (format.SampleRate != SampleRate)
            {
                provider = new WdlResamplingSampleProvider(provider, SampleRate);
            }

            _samples = provider;
        }
        catch (Exception exception)
        {
            _reader.Dispose();
            if (exception is ArgumentException or NotSupportedException)
            {
                throw new InvalidDataException($"Формат WAV не поддерживается: {path} ({exception.Message})", exception);
            }

            throw;
        }
    }

    /// <inheritdoc />
    public AudioChannelKind Channel { get; }

    /// <inheritdoc />
    public AudioSourceTiming Timing => _options.RealTime ? AudioSourceTiming.Live : AudioSourceTiming.Virtual;

    /// <inheritdoc />
    public Task StartAsync(IAudioSink sink, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sink);
        cancellationToken.ThrowIfCancellationRequested();
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed || _stop.IsCancellationRequested, this);
            if (_sink is not null)
            {
                throw new InvalidOperationException("Источник уже запущен.");
            }

            _sink = sink;
        }

        sink.ReportStatus(new AudioSourceStatus(AudioSourceState.Capturing, "файл " + Path.GetFileName(_path)));
        var token = _stop.Token;
        _pump = _options.RealTime
            ? Task.Run(() => PumpLiveAsync(sink, token), CancellationToken.None)
            : Task.Run(() => PumpVirtualAsync(sink, token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        IAudioSink? sink;
        using (_gate.EnterScope())
        {
            sink = _sink;
            if (!_stop.IsCancellationRequested)
            {
                _stop.Cancel();
            }
        }

        await _pump.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (sink is not null)
        {
            Complete(sink, null);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _reader.Dispose();
        _stop.Dispose();
    }

    /// <summary>Реальное время: пакет уходит, когда его последний сэмпл «записан» по часам.</summary>
    private async Task PumpLiveAsync(IAudioSink sink, CancellationToken token)
    {
        var buffer = new float[PacketSamples];
        // Метка сэмпла p равна origin + p × 625; опоздание больше MaxCatchUp сдвигает origin вперёд.
        var origin = AudioTimestamp.Now(_timeProvider);
        long position = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var ready = origin + (position + PacketSamples) * TicksPerSample;
                var now = AudioTimestamp.Now(_timeProvider);
                if (ready > now)
                {
                    await Task.Delay(TimeSpan.FromTicks(ready - now), _timeProvider, token).ConfigureAwait(false);
                    now = AudioTimestamp.Now(_timeProvider);
                }

                var late = now - ready;
                if (late > MaxCatchUp.Ticks)
                {
                    origin += late;
                }

                var read = ReadPacket(buffer);
                if (read == 0)
                {
                    break;
                }

                var packet = buffer.AsSpan(0, read);
                sink.TryWriteAudio(packet, origin + position * TicksPerSample, FlagsOf(packet));
                position += read;
            }

            Complete(sink, null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Complete(sink, null);
        }
        catch (Exception exception)
        {
            Complete(sink, exception);
        }
    }

    /// <summary>Без реального времени: пакеты подряд, с ожиданием места у приёмника.</summary>
    private async Task PumpVirtualAsync(IAudioSink sink, CancellationToken token)
    {
        var buffer = new float[PacketSamples];
        long position = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var read = ReadPacket(buffer);
                if (read == 0)
                {
                    break;
                }

                var packet = buffer.AsMemory(0, read);
                await sink.WriteAudioAsync(packet, position * TicksPerSample, FlagsOf(packet.Span), token)
                    .ConfigureAwait(false);
                position += read;
            }

            Complete(sink, null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Complete(sink, null);
        }
        catch (Exception exception)
        {
            Complete(sink, exception);
        }
    }

    /// <summary>Полный пакет; короче — только в конце файла, 0 — файл кончился.</summary>
    private int ReadPacket(float[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = _samples.Read(buffer.AsSpan(total));
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    /// <summary>Пакет из одних нулей помечается тихим, как буфер устройства с флагом тишины.</summary>
    private static AudioPacketFlags FlagsOf(ReadOnlySpan<float> packet) =>
        packet.ContainsAnyExcept(0f) ? AudioPacketFlags.None : AudioPacketFlags.Silent;

    private void Complete(IAudioSink sink, Exception? error)
    {
        if (Interlocked.Exchange(ref _completed, 1) == 0)
        {
            sink.ReportCompleted(error);
        }
    }
}
