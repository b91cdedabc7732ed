/*
 * Bundles a preparation outcome, with its status, capture and model settings, optional problem
 * text and warnings, into one immutable value.
 */
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Services;

/// <summary>
/// Record equality compares Warnings by list reference, so equal warnings held in separate lists
/// make two results unequal.
/// </summary>
public sealed record PreparationResult(
    PreparationStatus Status,
    AudioRetention Audio,
    DiarizationMode Diarization,
    bool Microphone,
    bool Loopback,
    ModelVerificationReport Models,
    string? Problem,
    IReadOnlyList<PipelineWarning> Warnings);
