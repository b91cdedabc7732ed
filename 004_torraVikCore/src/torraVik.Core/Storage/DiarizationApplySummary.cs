using torraVik.Core.Audio;
using torraVik.Core.Diarization;

namespace torraVik.Core.Storage;

/// <summary>
/// What Apply changed: how many utterances the engine split the audio
/// into across how many speakers, how the split was committed, and how
/// the stored names survived it. These are the numbers the
/// <c>speakers cluster --kind apply</c> record demands — silence and
/// leftover rows are names/ownership outcomes the engine never sees,
/// so they ride along here rather than being invented by the CLI.
/// </summary>
/// <param name="Speakers">Distinct speakers the engine found among the
/// utterances it was handed.</param>
/// <param name="Assigned">Utterances that received a label from this
/// application.</param>
/// <param name="Kept">Utterances that kept an assignment already, so
/// nothing below <paramref name="Assigned"/> was written for them.</param>
/// <param name="Unassigned">Utterances the engine left without a
/// speaker — silence and overlap.</param>
/// <param name="NamesReset">Speaker identities this application
/// retired, whether their only assignment was deletable or a
/// superseded artifact another speaker's assignment had already
/// adopted — the union of manual ∪ artifact-only that
/// <see cref="DiarizationApplyPreflight"/> withheld.</param>
/// <param name="ManualReset">Of those, how many the user had confirmed
/// by hand, i.e. the recount mode's manual-reset half.</param>
/// <param name="Names">Every named speaker this pass's split touched,
/// resolved by <see cref="DiarizationDuplicateNameResolution"/> —
/// empty when nothing was named. Carried here rather than rebuilt by
/// the caller so an interrupted pass never looks like a name the
/// transaction did not keep.</param>
/// <param name="Recount">The reference set recount the pass settled
/// once its split had committed — the pass settles it after that
/// commit so a repeat always has a committed store to compare
/// against, and always on commit (<c>--refresh</c> means this
/// recording). Null only when the transaction rolled back.</param>
public sealed record DiarizationApplySummary(
    int Speakers,
    int Assigned,
    int Kept,
    int Unassigned,
    int NamesReset = 0,
    int ManualReset = 0,
    IReadOnlyList<SpeakerNameOutcome>? Names = null,
    OverlapRecount? Recount = null);
