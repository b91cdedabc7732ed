using torraVik.Core.Audio;

namespace torraVik.Core.Storage;

/// <summary>
/// Snapshot délibérément limité à ce que le traitement d'overlap lit.
/// Aucune référence à une session vivante après l'atomicité de la claim.
/// </summary>
internal sealed record OverlapClaim(
    long SessionId,
    string Uid,
    string LoopbackPath,
    TimeSpan LoopbackDuration,
    int OwnerPid,
    long OwnerStartedMs,
    IReadOnlyList<OverlapClaimUtterance> Utterances,
    IReadOnlyList<OverlapClaimMoment> Moments,
    string? MicPath = null,
    TimeSpan? MicDuration = null)
{
    public IReadOnlyList<OverlapClaimUtterance> Remote =>
        Utterances.Where(u => u.Channel == AudioChannelKind.Loopback).ToList();
}
