using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace torraVik.Core.Audio;

/// <summary>Кодеки Opus для файлов записи: режим Audio, 16 кГц, mono, VBR 48 кбит/с, кадр 20 мс, DTX и FEC выключены</summary>
internal static class OpusCodecs
{
    /// <summary>
    /// 20 ms at 16 kHz mono: 16000 × 0.020 = 320 samples per frame.
    /// </summary>
    public const int FrameSamples = 320;

    /// <summary>
    /// Runs before either factory method, so codecs here never use a native library.
    /// </summary>
    static OpusCodecs()
    {
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
    }

    public static IOpusEncoder CreateEncoder()
        => new OpusEncoder(16_000, 1, OpusApplication.OPUS_APPLICATION_AUDIO)
        {
            Bitrate = 48_000,
            UseVBR = true, // в тишине пакеты короче
            UseConstrainedVBR = true,
            Complexity = 10,
            UseDTX = false,
            UseInbandFEC = false,
        };

    public static IOpusDecoder CreateDecoder() => new OpusDecoder(16_000, 1);
}
