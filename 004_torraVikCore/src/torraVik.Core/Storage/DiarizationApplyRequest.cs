namespace torraVik.Core.Storage;

using Diarization;
using Overlaps;

/// <summary>
/// Parameters for applying a segment marking (diarization result) to a session.
/// <paramref name="OverlapDetections" /> is an optional overlapping speech detection result.
/// </summary>
/// <param name="Assignments">Segment marking.</param>
/// <param name="Input">Session audio length at the time of processing.</param>
/// <param name="Processing">Actual processing time.</param>
/// <param name="Options">The parameters with which the marking was performed.</param>
/// <param name="SegmentationModelId">Segmentation model identifier.</param>
/// <param name="EmbeddingModelId">The embedding model identifier.</param>
/// <param name="OverlapDetections">Overlap speech detection result. <see langword="null" /> means no overlap detection.</param>
internal sealed record DiarizationApplyRequest(
    IReadOnlyList<DiarizationAssignment> Assignments,
    TimeSpan Input,
    TimeSpan Processing,
    DiarizationOptions Options,
    string SegmentationModelId,
    string EmbeddingModelId,
    IReadOnlyList<OverlapDetection>? OverlapDetections = null);
