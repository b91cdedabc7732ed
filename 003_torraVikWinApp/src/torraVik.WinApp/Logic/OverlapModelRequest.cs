using torraVik.Core.Overlaps;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Which remembered moments still have to be worked on once the model is ready.
/// A moment that is gone, orphaned or no longer offers processing is dropped, and
/// the request is cleared whenever it is resolved.
/// </summary>
public sealed class OverlapModelRequest
{
    private long[] _momentIds = Array.Empty<long>();

    public bool IsPending => _momentIds.Length > 0;

    public void Remember(IReadOnlyList<long> momentIds)
    {
        ArgumentNullException.ThrowIfNull(momentIds);
        // A copy, so later changes to the caller's list leave the request alone.
        _momentIds = momentIds.ToArray();
    }

    public IReadOnlyList<long> Resolve(bool modelReady, OverlapPanelInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Cleared before any check, so each request resolves once, even when the model is not
        // ready and nothing is returned.
        var momentIds = _momentIds;
        _momentIds = Array.Empty<long>();
        if (!modelReady || momentIds.Length == 0)
        {
            return Array.Empty<long>();
        }

        var wanted = new HashSet<long>(momentIds);
        bool audioUsable = OverlapActions.AudioUsable(
            input,
            OverlapActions.UnavailableReason(input, System.Globalization.CultureInfo.InvariantCulture));
        var ids = new List<long>();
        // Output follows the session's moments in overlap-start order; duplicate remembered ids
        // add nothing.
        ids.AddRange((input.Session.Overlaps?.Moments ?? Array.Empty<StoredOverlapMoment>())
            .Where(moment => wanted.Contains(moment.Id) && !moment.Orphan
                && OverlapActions.For(moment, input, audioUsable).Any(action => action is
                    OverlapAction.Process or OverlapAction.Reprocess or OverlapAction.Retry))
            .OrderBy(moment => moment.OverlapStart)
            .Select(moment => moment.Id));
        return ids;
    }
}
