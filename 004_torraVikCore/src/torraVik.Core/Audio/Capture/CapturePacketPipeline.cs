/*
 * Turns each engine packet into 16 kHz mono float samples and hands them to the sink with the
 * packet's QPC position, counting what became of every packet. Process drops packets once
 * detached, counts the rest, rejects empty or frame-misaligned buffers, maps WASAPI buffer flags
 * to packet flags, downmixes, resamples when the rate isn't 16 kHz, and writes to the sink.
 * Downmix and Resample reuse grow-only arrays, so the span given to the sink is overwritten by the
 * next packet. Counters change through Interlocked, so another thread can read them while capture
 * runs.
 */
using System.Buffers.Binary;
using NAudio.Dsp;

namespace torraVik.Core.Audio.Capture;

/// <summary>
/// Конвейер пакетов одной попытки захвата: байты движка в формате <see cref="Format"/> сводятся в моно float,
/// при нестандартной частоте ресемплируются (WDL) в 16 кГц и передаются приёмнику с меткой QPC пакета.
/// Вызывается на потоке захвата; счётчики читаются из любого потока. После <see cref="Detach"/> пакеты
/// больше не доходят до приёмника.
/// </summary>
public sealed class CapturePacketPipeline
{
    // Флаги буфера WASAPI (AUDCLNT_BUFFERFLAGS_*).
    private const int SilentFlag = 0x2;
    private const int TimestampErrorFlag = 0x4;

    private readonly IAudioSink _sink;
    /// <summary>
    /// Null when the format is already 16 kHz; Process skips resampling on that null check.
    /// </summary>
    private readonly WdlResampler? _resampler;
    /// <summary>
    /// Grow-only scratch buffers shared by all packets; they start empty, so the first packet
    /// allocates.
    /// </summary>
    private float[] _mono = [];
    private float[] _resampled = [];
    /// <summary>
    /// Volatile so that a Detach call from another thread is seen by the capture thread on its next
    /// packet.
    /// </summary>
    private volatile bool _detached;

    private long _packets;
    private long _emptyPackets;
    private long _timestampErrors;
    private long _forwarded;
    private long _sinkRejected;
    private long _malformedPackets;
    private long _callbackErrors;

    public CapturePacketPipeline(IAudioSink sink, CaptureFormat format)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Zero channels would make BytesPerFrame zero and the modulo in Process divide by zero; a
        // zero rate would break the capacity division in Resample.
        if (format.SampleRate <= 0 || format.Channels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(format), format, "Неверный формат захвата.");
        }

        _sink = sink;
        Format = format;
        if (!format.IsCanonicalRate)
        {
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 2, false, 64, 32);
            _resampler.SetFilterParms(0.693f, 0.707f);
            // Feed mode: each call supplies a fixed input count and the resampler reports how many
            // outputs it produced.
            _resampler.SetFeedMode(true);
            _resampler.SetRates(format.SampleRate, CaptureFormat.CanonicalRate);
        }
    }

    /// <summary>Формат пакетов, которые отдаёт движок.</summary>
    public CaptureFormat Format { get; }

    /// <summary>
    /// Each field is read atomically, but the fields are read one by one, so they may not all come
    /// from the same moment.
    /// </summary>
    public CapturePacketCounters Counters => new(
        Interlocked.Read(ref _packets),
        Interlocked.Read(ref _emptyPackets),
        Interlocked.Read(ref _timestampErrors),
        Interlocked.Read(ref _forwarded),
        Interlocked.Read(ref _sinkRejected),
        Interlocked.Read(ref _malformedPackets),
        Interlocked.Read(ref _callbackErrors));

    /// <summary>Отключает приёмник: пакеты устаревшей попытки не пишутся.</summary>
    public void Detach() => _detached = true;

    /// <summary>
    /// Один пакет движка. <paramref name="flags"/> — флаги буфера WASAPI, <paramref name="qpcPosition"/> — метка
    /// QPC пакета в 100 нс. Сбой обработки учитывается и не выходит на поток захвата.
    /// </summary>
    public void Process(ReadOnlySpan<byte> buffer, int flags, long qpcPosition)
    {
        // Checked before counting, so packets from a stale attempt don't show up in any counter.
        if (_detached)
        {
            return;
        }

        Interlocked.Increment(ref _packets);
        try
        {
            if (buffer.IsEmpty)
            {
                Interlocked.Increment(ref _emptyPackets);
                return;
            }

            var frameBytes = Format.BytesPerFrame;
            // For example, float32 stereo has 8-byte frames, so a 1001-byte buffer counts as
            // malformed.
            if (buffer.Length % frameBytes != 0)
            {
                Interlocked.Increment(ref _malformedPackets);
                return;
            }

            var packetFlags = AudioPacketFlags.None;
            var silent = (flags & SilentFlag) != 0;
            if (silent)
            {
                packetFlags |= AudioPacketFlags.Silent;
            }

            if ((flags & TimestampErrorFlag) != 0)
            {
                packetFlags |= AudioPacketFlags.TimestampError;
                Interlocked.Increment(ref _timestampErrors);
            }

            // For example, a 3840-byte float32 stereo buffer gives 480 frames.
            var frames = buffer.Length / frameBytes;
            var mono = Downmix(buffer, frames, silent);
            var samples = _resampler is null ? mono : Resample(mono);
            if (samples.IsEmpty)
            {
                // Ресемплер накапливает вход: выход будет со следующим пакетом.
                return;
            }

            if (_sink.TryWriteAudio(samples, qpcPosition, packetFlags))
            {
                Interlocked.Increment(ref _forwarded);
            }
            else
            {
                Interlocked.Increment(ref _sinkRejected);
            }
        }
        catch (Exception)
        {
            // Any failure is only counted, so no exception reaches the capture thread.
            Interlocked.Increment(ref _callbackErrors);
        }
    }

    // Каналы кадра усредняются; тихий пакет — нули независимо от содержимого буфера.
    private ReadOnlySpan<float> Downmix(ReadOnlySpan<byte> buffer, int frames, bool silent)
    {
        if (_mono.Length < frames)
        {
            _mono = new float[frames];
        }

        var mono = _mono.AsSpan(0, frames);
        if (silent)
        {
            mono.Clear();
            return mono;
        }

        var channels = Format.Channels;
        var bytesPerSample = Format.BytesPerSample;
        var isFloat = Format.Encoding == SampleEncoding.Float32;
        for (var frame = 0; frame < frames; frame++)
        {
            var sum = 0f;
            // For example, frame 2 of float32 stereo starts at 2 × 2 × 4 = 16 bytes.
            var offset = frame * channels * bytesPerSample;
            for (var channel = 0; channel < channels; channel++, offset += bytesPerSample)
            {
                // PCM16 is scaled by 1/32768, giving the same −1..1 range as float input.
                sum += isFloat
                    ? BinaryPrimitives.ReadSingleLittleEndian(buffer[offset..])
                    : BinaryPrimitives.ReadInt16LittleEndian(buffer[offset..]) / 32768f;
            }

            // For example, channel values 0.5 and −0.1 average to 0.2.
            mono[frame] = sum / channels;
        }

        return mono;
    }

    private ReadOnlySpan<float> Resample(ReadOnlySpan<float> input)
    {
        var resampler = _resampler!;
        // The expected output count plus 64 spare samples; 480 samples at 48 kHz give 160 + 64 =
        // 224.
        var capacity = (int)((long)input.Length * CaptureFormat.CanonicalRate / Format.SampleRate) + 64;
        if (_resampled.Length < capacity)
        {
            _resampled = new float[capacity];
        }

        // The resampler asks for up to input.Length samples and exposes its own buffer to fill;
        // only the smaller of the two counts is copied in.
        var wanted = resampler.ResamplePrepare(input.Length, 1, out var inBuffer);
        var fed = Math.Min(wanted, input.Length);
        input[..fed].CopyTo(inBuffer);
        // This can return 0 while the filter is still filling, and Process treats an empty result
        // as "nothing to write yet".
        var produced = resampler.ResampleOut(_resampled, fed, capacity, 1);
        return _resampled.AsSpan(0, produced);
    }
}
