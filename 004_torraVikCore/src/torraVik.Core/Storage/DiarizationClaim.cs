using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace torraVik.Core.Storage;

/// <summary>
/// One utterance's identity inside a diarization claim: the sequence the
/// write is keyed on and the moment the engine splits the audio by — the
/// same identity the storage layer matches a split utterance back to.
/// </summary>
/// <param name="Sequence">The utterance's capture sequence.</param>
/// <param name="StartMs">Start, milliseconds from the recording's start.</param>
/// <param name="EndMs">End, milliseconds from the recording's start.</param>
internal readonly record struct ClaimedUtterance(long Sequence, long StartMs, long EndMs);

/// <summary>
/// One speaker identity's claimed name at the recount's own precedence,
/// by ID rather than by display name — the realised identity's
/// existing-name step and every counted row's own owner speak
/// <c>speakers.id</c>, and a numeric key keeps the recount from
/// conflating an integer name with the comparison's own encoding of an
/// unnamed speaker row.
/// </summary>
/// <param name="SpeakerId">The named speaker row's own ID.</param>
/// <param name="DisplayName">The claimed name, verbatim and
/// outcome-non-empty — the recount normalises it.</param>
internal readonly record struct ClaimedSpeakerName(long SpeakerId, string DisplayName);

/// <summary>
/// The decision on a diarization claim: whether this process now owns the
/// recording and, if so, where its audio file stands on disk right now — a
/// claim is a snapshot of the audio to split, and a file that is missing now
/// is still cataloguing, so the caller must not treat it as ready. Also
/// whether there is genuinely nothing to do (no utterances left to cluster),
/// so the caller finishes as a no-op instead of probing a file that may not
/// have been catalogued and recording a missing-dependency failure over a
/// recording that never qualified.
/// </summary>
/// <param name="SessionId">The recording's row ID.</param>
/// <param name="Uid">The recording's stable UID.</param>
/// <param name="AudioPath">
/// The claimed recording's managed path as the row stands when claimed — the
/// source file an incremental pass normalises into
/// <see cref="StoredAudioPath"/> before splitting, and the whole audio for a
/// full one. Null when the row has none.
/// </param>
/// <param name="OwnerPid">This process's ID.</param>
/// <param name="OwnerStartedMs">This process's start time in Unix ms — together with the PID, what proves a different claim's process to be dead or recycled.</param>
/// <param name="Utterances">
/// What the write is allowed to affect, and how each row is matched to the
/// engine's result. A full pass carries the qualifying-utterance snapshot,
/// which is also its total across every page read (Apply denominators
/// depend on).
/// </param>
/// <param name="Source">
/// Which audio the engine is handed. Incremental carries the row's existing
/// stored diarization audio forward; only
/// <see cref="SqliteSessionAnalysisAdapter.TryCreatePreparingDiarizationAudioAsync"/>'s
/// atomic create makes that snapshot current, and only for its own claim —
/// a repeat of one still to create, or a retry that finds audio claimed for
/// a different recording, downgrades to <see cref="DiarizationSource.WorkingAudio"/>
/// before anything is split, rather than asking for that file at all.
/// </param>
/// <param name="StoredAudioPath">
/// Incremental only: where the claimed normalised diarization-audio file is.
/// Null for a full pass or for an incremental one that could not claim its
/// snapshot — both of which split <see cref="AudioPath"/> instead.
/// </param>
/// <param name="StoredAudioDuration">
/// Incremental only, and only alongside <see cref="StoredAudioPath"/> — the
/// durable source identity the normalised file must still declare, within 1 ms
/// of tolerance (<see cref="DiarizationAudioSnapshot.TotalDurationMismatches"/>'s
/// own bound).
/// </param>
/// <param name="NothingToRun">
/// Nothing to split *and* nothing stored to finish from — no utterance, or
/// none whose copy came back non-empty, qualified. Practically only a row
/// that never produced qualifying audio: an incremental pass with a
/// finished stored snapshot is never this, because its already-committed
/// split owes a referential cleanup below regardless of which utterances
/// remain to cluster. That one carries
/// <see cref="DiarizationSource.WorkingAudio"/> and stands on disk already,
/// so nothing it asked of the filesystem is skipped.
/// </param>
/// <param name="RemoteNames">
/// This recording's AEC-failed remote row's named speakers, captured at
/// the claim's own read so the duplicate-name verdict reads the same
/// snapshot as everything else — never re-read at rollback. Null for
/// every local or AEC-clean claim.
/// </param>
/// <param name="SpeakerOfSequence">
/// Full-pass only: each claimed utterance's recorded segment owner. The
/// overlap recount counts (and, under <c>kind=reset-manual</c>, retires)
/// an identity's committed rows by their own <c>segments.speaker_id</c>,
/// not by any split's relabel of this one's only — a split's relabel is
/// last-wins individually, and a second identity's split may already have
/// hidden one this claim asked to move. Null for incremental and
/// cleanup-only claims, where the recount's restricted case is always an
/// empty fresh set and these rows are never consulted.
/// </param>
internal sealed record DiarizationClaim(
    long SessionId,
    string Uid,
    string? AudioPath,
    int OwnerPid,
    long OwnerStartedMs,
    IReadOnlyList<ClaimedUtterance> Utterances,
    DiarizationSource Source = DiarizationSource.WorkingAudio,
    string? StoredAudioPath = null,
    TimeSpan? StoredAudioDuration = null,
    bool NothingToRun = false,
    IReadOnlyList<ClaimedSpeakerName>? RemoteNames = null,
    IReadOnlyDictionary<long, long>? SpeakerOfSequence = null,
    AudioChannelKind Channel = AudioChannelKind.Loopback);
