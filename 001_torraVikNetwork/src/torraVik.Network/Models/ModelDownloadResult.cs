/*
 * Bundles a model download's outcome: state, error, optional HTTP status, received byte count and
 * completed model ids.
 */
namespace torraVik.Network.Models;

/// <summary>
/// RequiredFreeBytes defaults to zero when a caller leaves it out.
/// </summary>
public sealed record ModelDownloadResult(
    ModelDownloadState State,
    ModelDownloadError Error,
    int? HttpStatus,
    long ReceivedBytes,
    IReadOnlyList<string> CompletedModelIds,
    long RequiredFreeBytes = 0L);
