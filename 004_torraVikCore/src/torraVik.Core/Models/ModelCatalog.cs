namespace torraVik.Core.Models;

/// <summary>Встроенный каталог моделей.</summary>
public static class ModelCatalog
{
    /// <summary>Русская модель GigaAM v3 в варианте e2e RNNT с пунктуацией и регистром.</summary>
    public static ModelSpec GigaAmV3E2eRnnt { get; } = new(
        Id: "gigaam-v3-e2e-rnnt-ru-2025-12-16",
        DisplayName: "GigaAM v3 e2e RNNT (русский, пунктуация)",
        RelativeDirectory: "sherpa/sherpa-onnx-nemo-transducer-punct-giga-am-v3-russian-2025-12-16",
        [
            new ModelFileSpec("encoder.int8.onnx", 224_570_820L, "369f35a71bf288d3b8e0391fabd8dba5f2314088d440bca474056b7b4b6e66bf"),
            new ModelFileSpec("decoder.onnx", 4_600_132L, "38fc7475443ea2a26f63211ca350f73ac50fff824ab7a3876ee2bd610c53bbc4"),
            new ModelFileSpec("joiner.onnx", 2_712_896L, "602ff7017a93311aad34df1437c8d7f49911353c13d6eae7a6ee7b041339465c"),
            new ModelFileSpec("tokens.txt", 13_354L, "39abae20e692998290c574e606f11a9edef2902a1995463fcff63d1490cf22b7"),
        ],
        DownloadUrl: new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-nemo-transducer-punct-giga-am-v3-russian-2025-12-16.tar.bz2"),
        License: "MIT (GigaChat Team)");

    /// <summary>Silero VAD v4 из архива моделей sherpa-onnx.</summary>
    public static ModelSpec SileroVadV4 { get; } = new(
        Id: "silero-vad-v4-16k",
        DisplayName: "Silero VAD v4",
        RelativeDirectory: "sherpa",
        [
            new ModelFileSpec("silero_vad.onnx", 643_854L, "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6"),
        ],
        DownloadUrl: new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/silero_vad.onnx"),
        License: "MIT (Silero Team)");

    /// <summary>Модели, без которых сессия с VAD не стартует.</summary>
    public static IReadOnlyList<ModelSpec> RequiredForTranscription { get; } = [GigaAmV3E2eRnnt, SileroVadV4];

    /// <summary>Сегментация говорящих pyannote 3.0 из архива sherpa-onnx.</summary>
    public static ModelSpec PyannoteSegmentation30 { get; } = new(
        Id: "pyannote-segmentation-3-0",
        DisplayName: "pyannote segmentation 3.0 (сегментация говорящих)",
        RelativeDirectory: "sherpa/sherpa-onnx-pyannote-segmentation-3-0",
        [
            new ModelFileSpec("model.onnx", 5_992_913L, "220ad67ca923bef2fa91f2390c786097bf305bceb5e261d4af67b38e938e1079"),
        ],
        DownloadUrl: new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-segmentation-models/sherpa-onnx-pyannote-segmentation-3-0.tar.bz2"),
        License: "MIT (CNRS, pyannote)");

    /// <summary>Голоса говорящих CAM++ 3D-Speaker zh_en advanced из каталога embedding-моделей sherpa-onnx.</summary>
    public static ModelSpec CamPlusPlusZhEnAdvanced { get; } = new(
        Id: "3dspeaker-campplus-zh-en-16k-advanced",
        DisplayName: "3D-Speaker CAM++ zh_en advanced (голоса говорящих)",
        RelativeDirectory: "sherpa",
        [
            new ModelFileSpec("3dspeaker_speech_campplus_sv_zh_en_16k-common_advanced.onnx", 28_281_164L, "aa3cfc16963a10586a9393f5035d6d6b57e98d358b347f80c2a30bf4f00ceba2"),
        ],
        DownloadUrl: new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/3dspeaker_speech_campplus_sv_zh_en_16k-common_advanced.onnx"),
        License: "Apache-2.0 (3D-Speaker)");

    /// <summary>Модели, без которых диаризация системного аудио недоступна.</summary>
    public static IReadOnlyList<ModelSpec> RequiredForDiarization { get; } = [PyannoteSegmentation30, CamPlusPlusZhEnAdvanced];

    /// <summary>MossFormer2_SS_16K: ONNX-экспорт модели разделения голосов из проекта ClearerVoice-Studio.</summary>
    public static ModelSpec MossFormer2Ss16k { get; } = new(
        Id: "mossformer2-ss-16k-onnx",
        DisplayName: "MossFormer2_SS_16K (разделение голосов)",
        RelativeDirectory: "sep",
        [
            new ModelFileSpec("mossformer2_ss_16k.onnx", 228_294_331L, "4eee2e8b4bbff1f2af598755a9743b177f5852743abf3b7c0e807948df59e7ff"),
        ],
        DownloadUrl: new Uri("https://github.com/torravik-placeholder/models/releases/download/models-sep-v1/mossformer2_ss_16k.onnx"),
        License: "Apache-2.0 (Alibaba / ClearerVoice-Studio)");

    /// <summary>Модели разделения наложений: без них транскрипция системного аудио идет без разделения сведенных голосов.</summary>
    public static IReadOnlyList<ModelSpec> RequiredForOverlapProcessing { get; } = [MossFormer2Ss16k];
}
