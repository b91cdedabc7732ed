using torraVik.Core.Models;
using torraVik.Network.Models;

namespace torraVik.WinApp.Services;

/// <summary>
/// Сводное состояние набора моделей для экрана настроек.
/// </summary>
public sealed record ModelSetupStatus(
    ModelSetupState State,
    bool SpeechReady,
    bool DiarizationReady,
    long SpeechBytes,
    long DiarizationBytes,
    long PartialBytes,
    ModelDownloadProgress? Progress,
    ModelDownloadResult? LastDownload,
    ModelImportResult? LastImport,
    ModelVerificationReport? Report,
    bool SeparationReady = false,
    long SeparationBytes = 0);
