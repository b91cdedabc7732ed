/*
 * Reconciles a diarization result, which gives a cluster per utterance sequence number, onto one
 * channel's stored speakers and utterances for a session, with every write inside one SQLite
 * transaction. ApplyAsync turns the assignments into a sequence-to-cluster map, may clear the
 * channel's names, and hands the work to Apply. Apply routes to the loopback path or the
 * microphone path. ApplyAsync then upserts the channel's session_diarization row and commits. Both
 * paths read turns as Row values, decide which turns are anchors, map each cluster to a speaker
 * id, move the free turns with MoveFreeRows and prune speakers that are left empty. ResetNames and
 * Clear are separate entry points that run inside a transaction the caller owns.
 */
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Transcription;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Holds no state. Every helper receives the open connection and transaction, so all of its
/// commands join the caller's transaction and roll back or commit with it.
/// </summary>
public static class DiarizationApplier
{
    /// <inheritdoc cref="ApplyAsync(SessionStore, long, AudioChannelKind, DiarizationResult, DiarizationApplyScope, CancellationToken)"/>
    public static Task<DiarizationApplySummary> ApplyAsync(
        SessionStore store,
        long sessionId,
        DiarizationResult result,
        DiarizationApplyScope scope = DiarizationApplyScope.AllResetNames,
        CancellationToken ct = default) =>
        ApplyAsync(store, sessionId, AudioChannelKind.Loopback, result, scope, ct);

    /// <summary>Reconcile a result onto one <em>channel's</em> voices.</summary>
    /// <remarks>
    /// Loopback and microphone are diarized separately; each writes its own
    /// <c>session_diarization</c> row. The other channel's <c>speakers</c> rows
    /// are left untouched.
    /// </remarks>
    public static async Task<DiarizationApplySummary> ApplyAsync(
        SessionStore store,
        long sessionId,
        AudioChannelKind channel,
        DiarizationResult result,
        DiarizationApplyScope scope = DiarizationApplyScope.AllResetNames,
        CancellationToken ct = default)
    {
        // Arguments are checked before any connection is opened.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(result);
        // The token is checked only here. Once the transaction has begun, the work runs through to
        // the commit without another check.
        ct.ThrowIfCancellationRequested();

        // When two assignments share a sequence, the later one wins. A null cluster is kept as
        // null, so that turn counts as having no cluster.
        var clusters = new Dictionary<long, int?>(result.Assignments.Count);
        foreach (var assignment in result.Assignments)
        {
            clusters[assignment.Sequence] = assignment.Cluster;
        }

        // Only AllResetNames maps to Reset; every other scope value maps to Keep.
        var names = scope is DiarizationApplyScope.AllResetNames
            ? SpeakerNamePolicy.Reset
            : SpeakerNamePolicy.Keep;

        // The transaction is disposed by using. If anything throws before Commit, none of the name
        // clearing, turn moves or session_diarization writes persist.
        using var connection = store.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // Counts only the rows whose name was actually cleared, because the WHERE clause skips
        // names that are already NULL. ExecuteNonQuery returns the number of affected rows.
        var namesReset = 0;
        if (names is SpeakerNamePolicy.Reset)
        {
            // Only this channel's speakers — the other channel keeps its names.
            if (channel is AudioChannelKind.Loopback)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "UPDATE speakers SET display_name = NULL WHERE session_id = $session AND channel = $channel AND display_name IS NOT NULL";
                command.Parameters.AddWithValue("$session", sessionId);
                command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Loopback);
                namesReset = command.ExecuteNonQuery();
            }
            else
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "UPDATE speakers SET display_name = NULL WHERE session_id = $session AND channel = $channel AND display_name IS NOT NULL";
                command.Parameters.AddWithValue("$session", sessionId);
                command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
                namesReset = command.ExecuteNonQuery();
            }
        }

        // Runs after the clearing above. On the loopback path under Reset, this channel's names
        // are already NULL, so ReadRows marks no turn as an anchor and no loopback speaker is kept
        // for its name.
        var outcome = Apply(connection, transaction, sessionId, clusters, names, channel);

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // One row per (session_id, channel). A later run overwrites state, and each other
            // column is replaced only when the new value is non-null; coalesce keeps the stored
            // value otherwise.
            command.CommandText =
                """
                INSERT INTO session_diarization (
                    session_id, channel, state, speakers, requested_speakers,
                    started_at_ms, completed_at_ms, reason
                ) VALUES (
                    $session, $channel, $state, $speakers, $requested,
                    $started, $completed, $reason
                ) ON CONFLICT (session_id, channel) DO UPDATE SET
                    state = excluded.state,
                    speakers = coalesce(excluded.speakers, session_diarization.speakers),
                    requested_speakers = coalesce(excluded.requested_speakers, session_diarization.requested_speakers),
                    started_at_ms = coalesce(excluded.started_at_ms, session_diarization.started_at_ms),
                    completed_at_ms = coalesce(excluded.completed_at_ms, session_diarization.completed_at_ms),
                    reason = coalesce(excluded.reason, session_diarization.reason)
                """;
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$channel", (int)channel);
            command.Parameters.AddWithValue("$state", DiarizationRows.ToColumn(result.State));
            command.Parameters.AddWithValue("$speakers", outcome.Speakers);
            // Passed as NULL, so the coalesce keeps whatever requested_speakers value the row
            // already had.
            command.Parameters.AddWithValue("$requested", DBNull.Value);
            // Started and completed are both stamped at write time from two separate clock reads,
            // so the stored run covers only this apply step.
            command.Parameters.AddWithValue("$started", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$completed", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$reason", DiarizationRows.ReasonToColumn(result.Reason));
            command.ExecuteNonQuery();
        }

        // Commit comes only after both the speaker changes and the status row are written, so
        // readers see both or neither.
        transaction.Commit();
        // Prefers the outcome's own name-reset count when it is positive. Otherwise it reports the
        // rows cleared by the UPDATE above.
        return new DiarizationApplySummary(
            outcome.Speakers,
            outcome.Assigned,
            outcome.Kept,
            outcome.Unassigned,
            outcome.NamesReset > 0 ? outcome.NamesReset : namesReset,
            outcome.ManualReset,
            outcome.Names,
            outcome.Recount);
    }

    /// <summary>
    /// Write one channel's voices into an already-open transaction.
    /// </summary>
    /// <param name="names">
    /// <see cref="SpeakerNamePolicy.Keep"/> leaves manually assigned turns where they are.
    /// </param>
    internal static DiarizationApplyOutcome Apply(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        IReadOnlyDictionary<long, int?> clusters,
        SpeakerNamePolicy names = SpeakerNamePolicy.Keep,
        AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        // Any channel other than Microphone takes the loopback path.
        if (channel is AudioChannelKind.Microphone)
        {
            return ApplyMicrophone(connection, transaction, sessionId, clusters, names);
        }

        return ApplyRemote(connection, transaction, sessionId, clusters, names);
    }

    /// <summary>
    /// Write the loopback channel's voices.
    /// </summary>
    private static DiarizationApplyOutcome ApplyRemote(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        IReadOnlyDictionary<long, int?> clusters,
        SpeakerNamePolicy names)
    {
        // Reads the speakers of both channels. The microphone ones are still needed as numbering
        // candidates further down.
        var all = SpeakerRows.Read(connection, transaction, sessionId);
        var remote = all.Where(s => s.Channel is AudioChannelKind.Loopback)
            .ToDictionary(s => s.Id);
        // Only turns whose current speaker is a loopback speaker become rows. Turns on other
        // speakers are never moved here.
        var rows = ReadRows(connection, transaction, sessionId, remote, clusters, names);

        // Named speakers and speakers holding anchored turns are kept.
        var kept = remote.Values.Where(s => !string.IsNullOrEmpty(s.DisplayName)).Select(s => s.Id)
            .ToHashSet();
        // A speaker is also kept when it holds any anchored turn, even if it has no name, so its
        // anchored turns keep a home.
        kept.UnionWith(rows.Where(r => r.IsAnchor).Select(r => r.SpeakerId));

        // Candidates are all non-loopback speakers plus the kept loopback ones. These are the rows
        // that already hold a label or number, and ResolveTargets avoids them when it picks a free
        // number.
        var candidates = all.Where(s => s.Channel is not AudioChannelKind.Loopback || kept.Contains(s.Id))
            .ToList();
        var targets = ResolveTargets(
            connection, transaction, sessionId, rows, remote, candidates, names);
        // Moves only after every cluster has a target, so no turn is written twice.
        MoveFreeRows(connection, transaction, rows, targets);

        // Runs after the move, so speakers whose turns all left are removed in the same
        // transaction.
        SpeakerRows.DeleteEmptyUnnamedRemote(connection, transaction, sessionId);

        // This counts turns, not speakers: the non-anchor turns.
        var speakers = rows.Count(r => !r.IsAnchor);
        // Free turns with no cluster and a non-manual source stay where they are. They are
        // reported as unknown.
        var unknown = rows.Count(r => r is { IsAnchor: false, Cluster: null, Source: not UtteranceSpeakerSource.Manual });
        // Non-manual clustered turns are anchors only under Reset when their speaker is named.
        // Under Keep every manual turn is an anchor, so this count can only be non-zero under
        // Reset, where manual turns are overwritten.
        var manualReset = rows.Count(r => r is { IsAnchor: false, Cluster: not null, Source: UtteranceSpeakerSource.Manual });
        // Name outcomes are built from the pre-change snapshot and are produced only under Keep.
        var namesKept = names is SpeakerNamePolicy.Keep
            ? NameOutcomes(connection, transaction, sessionId, all, rows)
            : null;
        // Example: 10 turns, 2 anchored, 1 free turn without a cluster. That gives speakers = 8,
        // unknown = 1, the assigned value 8 - 1 = 7 and the anchored value 10 - 8 = 2.
        return new DiarizationApplyOutcome(
            SpeakerRows.CountRemoteWithUtterances(connection, transaction, sessionId),
            speakers - unknown,
            unknown,
            rows.Count - speakers,
            0,
            manualReset,
            namesKept,
            null);
    }

    /// <summary>Write the microphone channel's voices — tracks map to <c>Microphone</c> speakers.</summary>
    /// <remarks>
    /// One occupied cluster goes to the single <c>Me</c> speaker; more than one is
    /// resolved the same way as the loopback channel.
    /// </remarks>
    private static DiarizationApplyOutcome ApplyMicrophone(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        IReadOnlyDictionary<long, int?> clusters,
        SpeakerNamePolicy names)
    {
        // A snapshot of the microphone speakers before any change. Later steps that need current
        // roles or names re-read from the database.
        var micSpeakers = SpeakerRows.Read(connection, transaction, sessionId)
            .Where(s => s.Channel is AudioChannelKind.Microphone)
            .ToDictionary(s => s.Id);
        var rows = ReadMicrophoneRows(connection, transaction, sessionId, micSpeakers, clusters, names);
        // Turns that the result gave a cluster, counted before anything moves.
        var withSound = rows.Count(r => r.Cluster is not null);
        var occupiedClusters = rows
            .Where(r => r.Cluster is not null)
            .Select(r => r.Cluster!.Value)
            .Distinct()
            .Count();

        // Zero clustered turns also land here. Example: clusters {0, 0, null} give one occupied
        // cluster, and {null, null} give none; both collapse the channel to a single Me speaker.
        if (occupiedClusters <= 1)
        {
            return ApplyMicrophoneSingleSpeaker(connection, transaction, sessionId, rows, micSpeakers, names, withSound);
        }

        return ApplyMicrophoneMultipleSpeakers(
            connection, transaction, sessionId, rows, micSpeakers, names, withSound, occupiedClusters);
    }

    /// <summary>
    /// Every microphone turn goes to one <c>Me</c> speaker; the channel's other
    /// speakers are deleted.
    /// </summary>
    private static DiarizationApplyOutcome ApplyMicrophoneSingleSpeaker(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<Row> rows,
        Dictionary<long, StoredSpeaker> micSpeakers,
        SpeakerNamePolicy names,
        int withSound)
    {
        // An existing Me speaker always wins over any other microphone speaker.
        var me = micSpeakers.Values.FirstOrDefault(s => s.Role is SpeakerRole.Me);
        if (me is null)
        {
            // Prefer a microphone speaker that holds no cluster as the local user.
            var firstMicSpeaker = micSpeakers.Values.FirstOrDefault(s => s.Cluster is null);
            if (firstMicSpeaker is not null)
            {
                using var flip = connection.CreateCommand();
                flip.Transaction = transaction;
                // Promotes the row to Me and drops its cluster. Under Reset the name is nulled;
                // under Keep the stored name is written back.
                flip.CommandText = "UPDATE speakers SET role = $role, cluster = NULL, display_name = $name WHERE id = $id";
                flip.Parameters.AddWithValue("$role", (int)SpeakerRole.Me);
                flip.Parameters.AddWithValue(
                    "$name", names is SpeakerNamePolicy.Reset ? DBNull.Value : firstMicSpeaker.DisplayName is { } n ? n : DBNull.Value);
                flip.Parameters.AddWithValue("$id", firstMicSpeaker.Id);
                flip.ExecuteNonQuery();
                // The local copy mirrors what was just written, so later steps use the updated
                // role, cluster and name.
                me = firstMicSpeaker with
                {
                    Role = SpeakerRole.Me,
                    Cluster = null,
                    DisplayName = names is SpeakerNamePolicy.Reset ? null : firstMicSpeaker.DisplayName,
                };
            }
            else if (micSpeakers.Count > 0)
            {
                // Every microphone speaker holds a cluster — anchor on the first one.
                var first = micSpeakers.Values.First();
                using var flip = connection.CreateCommand();
                flip.Transaction = transaction;
                flip.CommandText = "UPDATE speakers SET role = $role, cluster = NULL, display_name = $name WHERE id = $id";
                flip.Parameters.AddWithValue("$role", (int)SpeakerRole.Me);
                flip.Parameters.AddWithValue(
                    "$name", names is SpeakerNamePolicy.Reset ? DBNull.Value : first.DisplayName is { } n ? n : DBNull.Value);
                flip.Parameters.AddWithValue("$id", first.Id);
                flip.ExecuteNonQuery();
                me = first with
                {
                    Role = SpeakerRole.Me,
                    Cluster = null,
                    DisplayName = names is SpeakerNamePolicy.Reset ? null : first.DisplayName,
                };
            }
            else
            {
                // The channel has no speakers at all, so a bare Me row is created. RETURNING id
                // gives the new key, which SQLite returns as a 64-bit integer.
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText =
                    "INSERT INTO speakers (session_id, channel, role, cluster, display_name) VALUES ($session, $channel, $role, NULL, NULL) RETURNING id";
                insert.Parameters.AddWithValue("$session", sessionId);
                insert.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
                insert.Parameters.AddWithValue("$role", (int)SpeakerRole.Me);
                me = new StoredSpeaker(
                    (long)insert.ExecuteScalar()!,
                    AudioChannelKind.Microphone,
                    SpeakerRole.Me,
                    null,
                    null);
            }
        }
        else
        {
            // A `Me` already exists — keep it, clear its cluster and keep or reset the name.
            using var refresh = connection.CreateCommand();
            refresh.Transaction = transaction;
            refresh.CommandText = "UPDATE speakers SET cluster = NULL, display_name = $name WHERE id = $id";
            refresh.Parameters.AddWithValue(
                "$name", names is SpeakerNamePolicy.Reset ? DBNull.Value : me.DisplayName is { } n ? n : DBNull.Value);
            refresh.Parameters.AddWithValue("$id", me.Id);
            refresh.ExecuteNonQuery();
        }

        var meId = me.Id;
        using (var assign = connection.CreateCommand())
        {
            assign.Transaction = transaction;
            // Covers every microphone turn of the session, including turns whose speaker was not
            // in the snapshot. Source 2 survives only when it was already 2 and the policy is
            // Keep; every other turn gets source 1.
            assign.CommandText =
                """
                UPDATE utterances
                SET speaker_id = $speaker,
                    speaker_source = CASE WHEN speaker_source = 2 AND $preserveManual = 1 THEN 2 ELSE 1 END
                WHERE session_id = $session AND channel = $channel
                """;
            assign.Parameters.AddWithValue("$speaker", meId);
            assign.Parameters.AddWithValue("$preserveManual", names is SpeakerNamePolicy.Keep ? 1 : 0);
            assign.Parameters.AddWithValue("$session", sessionId);
            assign.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
            assign.ExecuteNonQuery();
        }

        // Safe to delete now because the UPDATE above moved every turn of this channel onto Me. No
        // remaining microphone turn points at the deleted rows.
        using (var clean = connection.CreateCommand())
        {
            clean.Transaction = transaction;
            clean.CommandText = "DELETE FROM speakers WHERE session_id = $session AND channel = $channel AND id <> $meId";
            clean.Parameters.AddWithValue("$session", sessionId);
            clean.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
            clean.Parameters.AddWithValue("$meId", meId);
            clean.ExecuteNonQuery();
        }

        // Reports exactly one speaker. Clustered turns count as assigned and the rest as the
        // remainder.
        return new DiarizationApplyOutcome(
            1,
            withSound,
            0,
            rows.Count - withSound,
            0,
            0,
            null,
            null);
    }

    /// <summary>
    /// Multiple microphone voices — mirrors the loopback path's
    /// <see cref="ResolveTargets"/>.
    /// </summary>
    private static DiarizationApplyOutcome ApplyMicrophoneMultipleSpeakers(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<Row> rows,
        Dictionary<long, StoredSpeaker> micSpeakers,
        SpeakerNamePolicy names,
        int withSound,
        int clusterCount)
    {
        // Reset policy: clear `Me` and every name off the channel, then give each
        // occupied cluster, lowest first, a speaker row.
        if (names is SpeakerNamePolicy.Reset)
        {
            // Demotes Me and clears every name on the channel first, so the loop below treats all
            // microphone rows as plain numbered speakers.
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText =
                    "UPDATE speakers SET role = $micRole, display_name = NULL WHERE session_id = $session AND channel = $channel";
                clear.Parameters.AddWithValue("$micRole", (int)SpeakerRole.Microphone);
                clear.Parameters.AddWithValue("$session", sessionId);
                clear.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
                clear.ExecuteNonQuery();
            }

            // Re-read because the snapshot in micSpeakers still holds the roles and names from
            // before the clear.
            var micNow = SpeakerRows.Read(connection, transaction, sessionId)
                .Where(s => s.Channel is AudioChannelKind.Microphone).ToList();
            var targets = new Dictionary<int, long>();
            // Ascending order makes the assignment deterministic. Lower clusters get first pick of
            // reusable rows.
            var occupiedSorted = rows
                .Where(r => r.Cluster is not null)
                .Select(r => r.Cluster!.Value)
                .Distinct()
                .Order()
                .ToList();
            foreach (var cluster in occupiedSorted)
            {
                // Reuse a speaker already tagged for this cluster.
                var existing = micNow.FirstOrDefault(s => s.Cluster == cluster && !targets.ContainsValue(s.Id));
                if (existing is not null)
                {
                    targets[cluster] = existing.Id;
                    continue;
                }

                // Falls back to an unclustered row not yet used and tags it with this cluster.
                var free = micNow.FirstOrDefault(s => s.Cluster is null && !targets.ContainsValue(s.Id));
                if (free is not null)
                {
                    using var tag = connection.CreateCommand();
                    tag.Transaction = transaction;
                    tag.CommandText = "UPDATE speakers SET cluster = $cluster, role = $role WHERE id = $id";
                    tag.Parameters.AddWithValue("$cluster", cluster);
                    tag.Parameters.AddWithValue("$role", (int)SpeakerRole.Microphone);
                    tag.Parameters.AddWithValue("$id", free.Id);
                    tag.ExecuteNonQuery();
                    free = free with { Cluster = cluster, Role = SpeakerRole.Microphone };
                }
                else
                {
                    // Inserts a row only when no row can be reused. Adding it to micNow keeps
                    // later lookups consistent with the database.
                    free = SpeakerRows.InsertMicrophone(connection, transaction, sessionId, cluster);
                    micNow.Add(free);
                }

                targets[cluster] = free.Id;
            }

            // Under Reset no microphone turn is an anchor, so every clustered turn moves to its
            // cluster's row.
            MoveFreeRows(connection, transaction, rows, targets);
            using (var prune = connection.CreateCommand())
            {
                prune.Transaction = transaction;
                // Every microphone row is unnamed after the clear. Any row left without a turn,
                // including a former Me, is deleted.
                prune.CommandText =
                    """
                    DELETE FROM speakers
                    WHERE session_id = $session AND channel = $channel AND display_name IS NULL
                      AND NOT EXISTS (SELECT 1 FROM utterances WHERE utterances.speaker_id = speakers.id)
                    """;
                prune.Parameters.AddWithValue("$session", sessionId);
                prune.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
                prune.ExecuteNonQuery();
            }

            var mics = CountMicrophoneWithUtterances(connection, transaction, sessionId);
            // Manual turns that had a cluster were overwritten with the diarization source by
            // MoveFreeRows.
            var manual = rows.Count(r => r.Cluster is not null && r.Source is UtteranceSpeakerSource.Manual);
            return new DiarizationApplyOutcome(
                mics,
                withSound,
                0,
                rows.Count - withSound,
                0,
                manual,
                null,
                null);
        }

        // Under Keep, a row survives if it is named, is the Me row, or holds an anchored turn.
        var kept = micSpeakers.Values
            .Where(s => !string.IsNullOrEmpty(s.DisplayName) || s.Role is SpeakerRole.Me)
            .Select(s => s.Id).ToHashSet();
        kept.UnionWith(rows.Where(r => r.IsAnchor).Select(r => r.SpeakerId));
        var candidates = micSpeakers.Values.Where(s => kept.Contains(s.Id)).ToList();
        var microphoneTargets = ResolveTargetsForMicrophone(
            connection, transaction, sessionId, rows, micSpeakers, candidates);
        // Anchored (manual) turns stay where they are. Only free clustered turns move.
        MoveFreeRows(connection, transaction, rows, microphoneTargets);

        // Unlike the Reset branch, the Me row is never pruned here, even when it is left with no
        // turns.
        using (var prune = connection.CreateCommand())
        {
            prune.Transaction = transaction;
            prune.CommandText =
                """
                DELETE FROM speakers
                WHERE session_id = $session AND channel = $channel AND role <> $meRole AND display_name IS NULL
                  AND NOT EXISTS (SELECT 1 FROM utterances WHERE utterances.speaker_id = speakers.id)
                """;
            prune.Parameters.AddWithValue("$session", sessionId);
            prune.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
            prune.Parameters.AddWithValue("$meRole", (int)SpeakerRole.Me);
            prune.ExecuteNonQuery();
        }
        var speakers = rows.Count(r => !r.IsAnchor);
        var persisted = CountMicrophoneWithUtterances(connection, transaction, sessionId);
        // Uses the pre-change snapshot, so a row that was named before the move is reported even
        // if the prune removed it.
        var namesKept = MicNameOutcomes(connection, transaction, sessionId, micSpeakers.Values.ToList(), rows);

        // Splits the free turns into those with a cluster and those without; the anchored turns
        // make up the fourth value.
        return new DiarizationApplyOutcome(
            persisted,
            rows.Count(r => !r.IsAnchor && r.Cluster is not null),
            rows.Count(r => !r.IsAnchor && r.Cluster is null),
            rows.Count - speakers,
            0,
            0,
            namesKept,
            null);
    }

    /// <summary>
    /// Assigns the microphone channel's clusters to <c>Microphone</c> speakers.
    /// </summary>
    /// <remarks>
    /// Used when <see cref="ApplyMicrophone"/> has more than one occupied cluster.
    /// Mirrors <see cref="ResolveTargets"/> but targets <c>Microphone</c> speakers
    /// and skips the <c>Me</c> row.
    /// </remarks>
    private static Dictionary<int, long> ResolveTargetsForMicrophone(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<Row> rows,
        Dictionary<long, StoredSpeaker> micSpeakers,
        List<StoredSpeaker> keptSpeakers)
    {
        // Maps each occupied cluster number to the microphone speaker id that will receive its
        // free turns.
        var targets = new Dictionary<int, long>();
        var clustersSorted = rows.Where(r => r.Cluster is not null).Select(r => r.Cluster!.Value).Distinct().Order().ToList();

        // Majority votes first — see ResolveTargets.
        foreach (var cluster in clustersSorted)
        {
            // Counts anchored turns per speaker inside the cluster, by turn count rather than
            // duration.
            var overlaps = rows
                .Where(r => r.IsAnchor && r.Cluster == cluster)
                .GroupBy(r => r.SpeakerId)
                .Select(g => (SpeakerId: g.Key, Count: g.Count()))
                .OrderByDescending(g => g.Count)
                .ToList();
            var total = overlaps.Sum(g => g.Count);
            // Needs a strict majority of anchored turns. Example: speakers A, A, B give 2 × 2 = 4
            // > 3, so A wins. A 2–2 tie gives 4 > 4, which is false, so the cluster stays
            // undecided. One speaker may win several clusters this way.
            if (overlaps.Count > 0 && overlaps[0].Count * 2 > total)
            {
                targets[cluster] = overlaps[0].SpeakerId;
            }
        }

        var undecided = clustersSorted.Where(c => !targets.ContainsKey(c)).ToList();
        // Speakers that already won by anchors are left out of the name vote, so they cannot also
        // win an undecided cluster.
        var excluded = new HashSet<long>();
        foreach (var id in targets.Values)
        {
            excluded.Add(id);
        }

        foreach (var (cluster, speaker) in MicNamesByMajority(rows, micSpeakers, undecided, excluded))
        {
            targets[cluster] = speaker;
        }

        var candidates = new List<StoredSpeaker>(keptSpeakers);
        var inserted = new HashSet<int>();
        // A speaker's number is its stored cluster + 1. Only free rows are included: clustered,
        // unnamed, not Me and not kept. ToDictionary throws on a repeated key, so this assumes at
        // most one such row per cluster.
        var byNumber = micSpeakers.Values
            .Where(s => s.Cluster is not null && string.IsNullOrEmpty(s.DisplayName) && s.Role is not SpeakerRole.Me
                && !keptSpeakers.Any(k => k.Id == s.Id))
            .ToDictionary(s => s.Cluster!.Value + 1);

        // A free unnamed row already carrying this cluster's number keeps it;
        // otherwise the lowest free number is taken.
        foreach (var cluster in clustersSorted.Where(c => !targets.ContainsKey(c)))
        {
            // The ContainsValue check covers a row that an earlier cluster in this loop already
            // took through the reuse branch below.
            if (byNumber.TryGetValue(cluster + 1, out var own) && !targets.ContainsValue(own.Id))
            {
                targets[cluster] = own.Id;
                inserted.Add(cluster + 1);
            }
            else
            {
                // The number comes from the helper, given the kept rows and the numbers handed out
                // so far in this call.
                var number = SpeakerRows.NextFreeMicNumber(candidates, inserted);
                inserted.Add(number);
                // Reuses a free row that already carries the number. Otherwise it inserts a row
                // whose cluster is number − 1, matching the +1 convention above.
                var speaker = byNumber.TryGetValue(number, out var existing)
                    ? existing
                    : SpeakerRows.InsertMicrophone(connection, transaction, sessionId, number - 1);
                targets[cluster] = speaker.Id;
                // Added so the next NextFreeMicNumber call sees this row as taken.
                candidates.Add(speaker);
            }
        }
        return targets;
    }

    /// <summary>
    /// Names each microphone cluster by majority; role <c>Me</c> counts as named.
    /// </summary>
    private static List<(int Cluster, long Speaker)> MicNamesByMajority(
        List<Row> rows,
        Dictionary<long, StoredSpeaker> micSpeakers,
        List<int> undecided,
        HashSet<long> excluded)
    {
        // Eligible speakers are named rows or the Me row, minus those that already won a cluster
        // by anchors.
        var named = micSpeakers.Values
            .Where(s => (!string.IsNullOrEmpty(s.DisplayName) || s.Role is SpeakerRole.Me) && !excluded.Contains(s.Id))
            .Select(s => s.Id).ToHashSet();
        var votes = new List<(int Cluster, long Speaker, long Sound, long Total)>();
        foreach (var cluster in undecided)
        {
            var turns = rows.Where(r => r.Cluster == cluster).ToList();
            // The total covers every turn in the cluster, including turns on unnamed speakers and
            // turns not eligible for the vote.
            var total = turns.Sum(r => r.Duration);
            foreach (var group in turns.Where(r => named.Contains(r.SpeakerId)).GroupBy(r => r.SpeakerId))
            {
                var sound = group.Sum(r => r.Duration);
                // Strict majority by duration, so at most one speaker can vote per cluster.
                // Example: total 10,000 ms, and A holds 6,000 ms, so 12,000 > 10,000 and A votes.
                // 5,000 ms would not.
                if (sound * 2 > total)
                {
                    votes.Add((cluster, group.Key, sound, total));
                }
            }
        }

        var result = new List<(int, long)>();
        // When a speaker won several clusters, only one is kept. Each speaker therefore ends with
        // at most one cluster.
        foreach (var group in votes.GroupBy(c => c.Speaker))
        {
            var best = group.First();
            foreach (var vote in group.Skip(1))
            {
                // Cross-multiplied: share comparison without the rounding a division would reorder on.
                var comparison = (vote.Sound * best.Total).CompareTo(best.Sound * vote.Total);
                // Equal shares go to the larger absolute duration. A full tie keeps the earlier
                // vote, which has the lower cluster because undecided is sorted.
                if (comparison > 0 || (comparison == 0 && vote.Sound > best.Sound))
                {
                    best = vote;
                }
            }

            result.Add((best.Cluster, best.Speaker));
        }

        return result;
    }

    /// <summary>Per-speaker name outcomes for microphone voices (role <c>Me</c> counts as named).</summary>
    private static List<SpeakerNameOutcome> MicNameOutcomes(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<StoredSpeaker> speakers,
        List<Row> rows)
    {
        // After-move turn counts per speaker come from the database; before-move counts come from
        // the rows read earlier.
        var after = new Dictionary<long, int>();
        using (var afterCounts = connection.CreateCommand())
        {
            afterCounts.Transaction = transaction;
            afterCounts.CommandText =
                "SELECT speaker_id, count(*) FROM utterances WHERE session_id = $session AND channel = $channel GROUP BY speaker_id";
            afterCounts.Parameters.AddWithValue("$session", sessionId);
            afterCounts.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
            using var reader = afterCounts.ExecuteReader();
            while (reader.Read())
            {
                // Both columns come back as 64-bit integers, and the count is narrowed to int.
                after[reader.GetInt64(0)] = (int)reader.GetInt64(1);
            }
        }
        // The before counts cover only turns that were on snapshot microphone speakers when they
        // were read.
        var before = rows.GroupBy(r => r.SpeakerId).ToDictionary(g => g.Key, g => g.Count());
        // A speaker missing from either map counts as zero there. A deleted row, for example,
        // shows 0 after.
        return speakers
            .Where(s => s.Channel is AudioChannelKind.Microphone
                && (!string.IsNullOrEmpty(s.DisplayName) || s.Role is SpeakerRole.Me))
            .Select(s => new SpeakerNameOutcome(s.Id, before.GetValueOrDefault(s.Id), after.GetValueOrDefault(s.Id)))
            .ToList();
    }

    /// <summary>
    /// Counts distinct speakers that hold at least one microphone turn in the session.
    /// count(DISTINCT) ignores NULL speaker ids.
    /// </summary>
    private static int CountMicrophoneWithUtterances(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT count(DISTINCT speaker_id) FROM utterances WHERE session_id = $session AND channel = $channel";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
        // SQLite returns count as a 64-bit integer, which is unboxed as long before narrowing.
        return (int)(long)command.ExecuteScalar()!;
    }

    /// <summary>Per-speaker name outcomes for a loopback reconcile under a keep policy.</summary>
    private static List<SpeakerNameOutcome> NameOutcomes(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<StoredSpeaker> speakers,
        List<Row> rows)
    {
        // Same shape as MicNameOutcomes, but for loopback turns and for named speakers only. A Me
        // role gives no special treatment here.
        var after = new Dictionary<long, int>();
        using (var afterCounts = connection.CreateCommand())
        {
            afterCounts.Transaction = transaction;
            afterCounts.CommandText =
                "SELECT speaker_id, count(*) FROM utterances WHERE session_id = $session AND channel = $channel GROUP BY speaker_id";
            afterCounts.Parameters.AddWithValue("$session", sessionId);
            afterCounts.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Loopback);
            using var reader = afterCounts.ExecuteReader();
            while (reader.Read())
            {
                after[reader.GetInt64(0)] = (int)reader.GetInt64(1);
            }
        }
        // The before counts come from the rows read at the start, which hold only turns on
        // loopback speakers.
        var before = rows.GroupBy(r => r.SpeakerId).ToDictionary(g => g.Key, g => g.Count());
        return speakers
            .Where(s => s.Channel is AudioChannelKind.Loopback && !string.IsNullOrEmpty(s.DisplayName))
            .Select(s => new SpeakerNameOutcome(s.Id, before.GetValueOrDefault(s.Id), after.GetValueOrDefault(s.Id)))
            .ToList();
    }

    /// <summary>
    /// Clears the names that were claimed for loopback speakers and that those
    /// speakers still carry. A speaker whose default label is already worn by a
    /// remaining name keeps its name. Returns the number of names cleared.
    /// </summary>
    internal static int ResetNames(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        IReadOnlyList<ClaimedSpeakerName> atClaim)
    {
        if (atClaim.Count == 0)
        {
            // Nothing was named at claim time -> nothing to undo.
            return 0;
        }

        // Reads every speaker in the session, because names on either channel can block a label.
        var all = SpeakerRows.Read(connection, transaction, sessionId);
        // ToDictionary throws on a repeated key, so each speaker id may appear only once in
        // atClaim.
        var claimed = atClaim.ToDictionary(n => n.SpeakerId, n => n.DisplayName);

        // A name is cleared only when it is still the one claimed for that speaker;
        // every other name stays and blocks its label.
        var toClear = new List<StoredSpeaker>();
        // Case-insensitive, so a stored name that differs only in case still blocks a label.
        var blockedByOrphan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var speaker in all)
        {
            if (string.IsNullOrEmpty(speaker.DisplayName))
            {
                continue;
            }

            // Requires an exact ordinal match with the name claimed. A name changed only in case
            // after the claim counts as a different name and is kept.
            if (speaker.Channel is AudioChannelKind.Loopback
                && claimed.TryGetValue(speaker.Id, out var claimedAs)
                && string.Equals(claimedAs, speaker.DisplayName, StringComparison.Ordinal))
            {
                toClear.Add(speaker);
            }
            else
            {
                blockedByOrphan.Add(speaker.DisplayName);
            }
        }

        // Iterated: a speaker that keeps its name can in turn block another.
        var changed = true;
        // Repeats until a pass removes nothing. Example: A's default label equals B's kept name,
        // so A keeps its name; A's name may equal C's default label, so C keeps its name on the
        // next pass. There are at most toClear.Count + 1 passes.
        while (changed)
        {
            changed = false;
            // Walks backwards so that RemoveAt does not shift the items still to be visited.
            for (var i = toClear.Count - 1; i >= 0; i--)
            {
                var speaker = toClear[i];
                // The label comes from the speaker's role and cluster. Only a clash with a name
                // that stays causes the speaker to keep its own name.
                if (!blockedByOrphan.Contains(SpeakerLabels.For(speaker.Role, speaker.Cluster)))
                {
                    continue;
                }

                blockedByOrphan.Add(speaker.DisplayName!);
                toClear.RemoveAt(i);
                changed = true;
            }
        }

        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // Fenced by identity and name: a speaker whose name changed mid-recompute is
        // left alone, so a recompute never reverts what someone else set.
        update.CommandText =
            "UPDATE speakers SET display_name = NULL WHERE id = $id AND session_id = $session AND display_name = $name";
        // The parameters are created once and re-bound for each speaker, so one command serves
        // every update.
        var idParameter = update.Parameters.Add("$id", SqliteType.Integer);
        var nameParameter = update.Parameters.Add("$name", SqliteType.Text);
        update.Parameters.AddWithValue("$session", sessionId);

        var namesCleared = 0;
        foreach (var speaker in toClear)
        {
            idParameter.Value = speaker.Id;
            nameParameter.Value = speaker.DisplayName!;
            // A row whose name no longer matches updates nothing and adds zero.
            namesCleared += update.ExecuteNonQuery();
        }

        return namesCleared;
    }

    /// <summary>
    /// Moves every diarization-assigned loopback turn onto one unclustered speaker
    /// and marks it unknown. Returns the number of turns moved.
    /// </summary>
    internal static int Clear(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId)
    {
        // Reads with an empty cluster map, so every row has a null cluster. Under the default Keep
        // policy, only manual turns count as anchors.
        var all = SpeakerRows.Read(connection, transaction, sessionId);
        var remote = all.Where(s => s.Channel is AudioChannelKind.Loopback)
            .ToDictionary(s => s.Id);
        // Only free turns placed by diarization or by automatic overlap handling are gathered.
        // Turns with other sources are left alone.
        var rows = ReadRows(connection, transaction, sessionId, remote, new Dictionary<long, int?>())
            .Where(r => !r.IsAnchor && r.Source is
                UtteranceSpeakerSource.Diarization or UtteranceSpeakerSource.OverlapAuto)
            .ToList();
        // No turn qualifies, so nothing is written and no speaker is created.
        if (rows.Count == 0)
        {
            return 0;
        }

        // Reuse an unclustered loopback speaker.
        var target = remote.Values.FirstOrDefault(s => s.Cluster is null);
        if (target is null)
        {
            // No vacant speaker exists and the default label is already worn, so no turn is moved
            // and 0 is returned.
            if (SpeakerRows.DefaultLabelTaken(all))
            {
                return 0;
            }

            target = SpeakerRows.InsertRemote(connection, transaction, sessionId, null);
        }

        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE utterances SET speaker_id = $speaker, speaker_source = $source WHERE id = $id";
        var idParameter = update.Parameters.Add("$id", SqliteType.Integer);
        update.Parameters.AddWithValue("$speaker", target.Id);
        // Moved turns are marked with the Channel source instead of a diarization source.
        update.Parameters.AddWithValue("$source", (int)UtteranceSpeakerSource.Channel);
        foreach (var row in rows)
        {
            idParameter.Value = row.Id;
            update.ExecuteNonQuery();
        }

        // Removes the loopback speakers that lost their last turn in this move.
        SpeakerRows.DeleteEmptyUnnamedRemote(connection, transaction, sessionId);

        // Returns the number of turns written, including any that were already on the target.
        return rows.Count;
    }

    /// <summary>Loads the loopback turns with the cluster the result gave them.</summary>
    /// <remarks>
    /// Only turns whose speaker is in <paramref name="remote"/> are read.
    /// </remarks>
    private static List<Row> ReadRows(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        Dictionary<long, StoredSpeaker> remote,
        IReadOnlyDictionary<long, int?> clusters,
        SpeakerNamePolicy names = SpeakerNamePolicy.Keep)
    {
        var rows = new List<Row>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Duration is the raw end_ms - start_ms.
        command.CommandText =
            "SELECT id, seq, speaker_id, speaker_source, end_ms - start_ms FROM utterances WHERE session_id = $session AND channel = $channel ORDER BY seq";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Loopback);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var speakerId = reader.GetInt64(2);
            // Turns on speakers outside the map are skipped entirely. They never move and are
            // never counted.
            if (!remote.TryGetValue(speakerId, out var speaker))
            {
                continue;
            }

            var source = (UtteranceSpeakerSource)(int)reader.GetInt64(3);
            var sequence = reader.GetInt64(1);
            // Under Keep, a manual turn is an anchor. Under Reset, a turn is an anchor when its
            // speaker is named, whatever its source.
            var isAnchor = names is SpeakerNamePolicy.Keep
                ? source is UtteranceSpeakerSource.Manual
                : !string.IsNullOrEmpty(speaker.DisplayName);

            rows.Add(new Row(
                reader.GetInt64(0),
                sequence,
                speakerId,
                source,
                clusters.GetValueOrDefault(sequence),
                isAnchor,
                reader.GetInt64(4)));
        }

        return rows;
    }

    /// <summary>Microphone turns keyed by channel-local speaker id, with the result's cluster.</summary>
    private static List<Row> ReadMicrophoneRows(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        Dictionary<long, StoredSpeaker> micSpeakers,
        IReadOnlyDictionary<long, int?> clusters,
        SpeakerNamePolicy names)
    {
        var rows = new List<Row>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT id, seq, speaker_id, speaker_source, end_ms - start_ms FROM utterances WHERE session_id = $session AND channel = $channel ORDER BY seq";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var speakerId = reader.GetInt64(2);
            if (!micSpeakers.TryGetValue(speakerId, out var speaker))
            {
                continue;
            }

            var source = (UtteranceSpeakerSource)(int)reader.GetInt64(3);
            var sequence = reader.GetInt64(1);
            // Under Reset no microphone turn is an anchor, even when its speaker is named.
            var isAnchor = names is SpeakerNamePolicy.Keep && source is UtteranceSpeakerSource.Manual;

            rows.Add(new Row(
                reader.GetInt64(0),
                sequence,
                speakerId,
                source,
                clusters.GetValueOrDefault(sequence),
                isAnchor,
                reader.GetInt64(4)));
        }

        return rows;
    }

    /// <summary>
    /// Names each cluster by majority.
    /// </summary>
    /// <remarks>
    /// A named speaker wins a cluster when its turns hold more than half of the
    /// cluster's duration; a speaker winning several clusters keeps the one where
    /// its share is largest.
    /// </remarks>
    private static List<(int Cluster, long Speaker)> NamesByMajority(
        List<Row> rows,
        Dictionary<long, StoredSpeaker> remote,
        List<int> undecided,
        HashSet<long> excluded)
    {
        // Only named loopback speakers that did not already win by anchors can vote.
        var named = remote.Values
            .Where(s => !string.IsNullOrEmpty(s.DisplayName) && !excluded.Contains(s.Id))
            .Select(s => s.Id).ToHashSet();
        var votes = new List<(int Cluster, long Speaker, long Sound, long Total)>();
        foreach (var cluster in undecided)
        {
            // The total duration includes every turn in the cluster, so unnamed speakers' turns
            // count against a named speaker's majority.
            var turns = rows.Where(r => r.Cluster == cluster).ToList();
            var total = turns.Sum(r => r.Duration);
            foreach (var group in turns.Where(r => named.Contains(r.SpeakerId)).GroupBy(r => r.SpeakerId))
            {
                var sound = group.Sum(r => r.Duration);
                // Strict majority by duration. Example: a cluster of 4,000 ms where B holds 2,000
                // ms gives 4,000 > 4,000, which is false, so B does not vote.
                if (sound * 2 > total)
                {
                    votes.Add((cluster, group.Key, sound, total));
                }
            }
        }

        var result = new List<(int, long)>();
        foreach (var group in votes.GroupBy(c => c.Speaker))
        {
            var best = group.First();
            foreach (var vote in group.Skip(1))
            {
                // Cross-multiplied: share comparison without the rounding a division would reorder on.
                var comparison = (vote.Sound * best.Total).CompareTo(best.Sound * vote.Total);
                // Ties in share go to the larger absolute duration. A full tie keeps the lower
                // cluster, since undecided is sorted.
                if (comparison > 0 || (comparison == 0 && vote.Sound > best.Sound))
                {
                    best = vote;
                }
            }

            result.Add((best.Cluster, best.Speaker));
        }

        return result;
    }

    /// <summary>
    /// Returns null when the vacant unclustered speaker is named, or when no vacant speaker exists
    /// and the default label is taken. The caller then falls back to a numbered row.
    /// </summary>
    private static StoredSpeaker? TryChannelSpeaker(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        Dictionary<long, StoredSpeaker> remote,
        List<StoredSpeaker> all)
    {
        // An unclustered loopback speaker is reused while unnamed; a named one
        // blocks it. Otherwise one is inserted unless the default label is taken.
        var vacant = remote.Values.FirstOrDefault(s => s.Cluster is null);
        if (vacant is not null)
        {
            return string.IsNullOrEmpty(vacant.DisplayName) ? vacant : null;
        }

        if (SpeakerRows.DefaultLabelTaken(all))
        {
            return null;
        }

        var inserted = SpeakerRows.InsertRemote(connection, transaction, sessionId, null);
        // The new row goes into both collections: the candidate list so numbering sees it as
        // taken, and the loopback map so later lookups find it.
        all.Add(inserted);
        remote[inserted.Id] = inserted;
        return inserted;
    }

    /// <summary>
    /// Decide each loopback cluster's speaker row.
    /// </summary>
    /// <remarks>
    /// A cluster goes first to the speaker holding most of its anchored turns,
    /// then (under <see cref="SpeakerNamePolicy.Keep"/>) to a named speaker by
    /// majority of duration. A lone cluster takes the channel's unclustered
    /// speaker; any other cluster gets the next free number, reusing an unnamed
    /// row that already carries it.
    /// </remarks>
    private static Dictionary<int, long> ResolveTargets(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<Row> rows,
        Dictionary<long, StoredSpeaker> remote,
        List<StoredSpeaker> keptSpeakers,
        SpeakerNamePolicy names)
    {
        // Counts distinct values including null. Example: every turn in cluster 3 gives 1, which
        // allows the lone-cluster path. Turns in cluster 3 plus some with no cluster give 2, so a
        // number is used instead.
        var usedClusters = rows.Select(r => r.Cluster).Distinct().Count();
        var targets = new Dictionary<int, long>();
        var inserted = new HashSet<int>();
        // A speaker's number is its cluster + 1. Only unnamed, clustered, non-kept rows can be
        // reused. ToDictionary throws on a repeated key, so this assumes one such row per cluster.
        var byCluster = remote.Values
            .Where(s => s.Cluster is not null && string.IsNullOrEmpty(s.DisplayName) && !keptSpeakers.Any(k => k.Id == s.Id))
            .ToDictionary(s => s.Cluster!.Value + 1);
        var candidates = new List<StoredSpeaker>(keptSpeakers);
        var clustersSorted = rows.Where(r => r.Cluster is not null).Select(r => r.Cluster!.Value).Distinct().Order().ToList();

        // Majority votes first, so a later cluster defaulting to the lowest free
        // number can never take a row ahead of the cluster that is really it.
        foreach (var cluster in clustersSorted)
        {
            var overlaps = rows
                .Where(r => r.IsAnchor && r.Cluster == cluster)
                .GroupBy(r => r.SpeakerId)
                .Select(g => (SpeakerId: g.Key, Count: g.Count()))
                .OrderByDescending(g => g.Count)
                .ToList();
            var total = overlaps.Sum(g => g.Count);
            // Strict majority of anchored turns, counted per turn. Ties leave the cluster to the
            // later steps.
            if (overlaps.Count > 0 && overlaps[0].Count * 2 > total)
            {
                targets[cluster] = overlaps[0].SpeakerId;
            }
        }

        // Under Reset, no loopback speaker has a name when this is reached from ApplyAsync, so the
        // name vote is skipped.
        if (names is SpeakerNamePolicy.Keep)
        {
            var undecided = clustersSorted.Where(c => !targets.ContainsKey(c)).ToList();
            var excluded = new HashSet<long>();
            foreach (var id in targets.Values)
            {
                excluded.Add(id);
            }

            foreach (var (cluster, speaker) in NamesByMajority(rows, remote, undecided, excluded))
            {
                targets[cluster] = speaker;
            }
        }

        foreach (var cluster in clustersSorted.Where(c => !targets.ContainsKey(c)))
        {
            // The lone-cluster path is tried only when the turns use exactly one distinct cluster
            // value.
            if (usedClusters == 1)
            {
                var channelSpeaker = TryChannelSpeaker(
                    connection,
                    transaction,
                    sessionId,
                    remote,
                    candidates);
                // When no channel speaker is available, the lone cluster falls through to
                // numbering like any other cluster.
                if (channelSpeaker is not null)
                {
                    targets[cluster] = channelSpeaker.Id;
                    continue;
                }
            }

            // Only the number is recorded in inserted; the chosen row is not added to candidates.
            var number = SpeakerRows.NextFreeNumber(candidates, inserted);
            inserted.Add(number);
            // Reuses an unnamed row that already carries this number. Otherwise it inserts a
            // loopback row with cluster number − 1.
            var speaker = byCluster.TryGetValue(number, out var existing)
                ? existing
                : SpeakerRows.InsertRemote(connection, transaction, sessionId, number - 1);
            targets[cluster] = speaker.Id;
        }
        return targets;
    }

    /// <summary>
    /// Writes each free clustered turn onto its cluster's target and marks it with the diarization
    /// source.
    /// </summary>
    private static void MoveFreeRows(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<Row> rows,
        Dictionary<int, long> targets)
    {
        using var assign = connection.CreateCommand();
        assign.Transaction = transaction;
        assign.CommandText = "UPDATE utterances SET speaker_id = $speaker, speaker_source = $source WHERE id = $id";
        // One command with re-bound parameters serves every row.
        var idParameter = assign.Parameters.Add("$id", SqliteType.Integer);
        var speakerParameter = assign.Parameters.Add("$speaker", SqliteType.Integer);
        assign.Parameters.AddWithValue("$source", (int)UtteranceSpeakerSource.Diarization);

        // Anchored turns are never moved.
        foreach (var row in rows.Where(r => !r.IsAnchor))
        {
            // Turns without a cluster, or whose cluster has no target, keep their current speaker
            // and source.
            if (row.Cluster is not int cluster || !targets.TryGetValue(cluster, out var speakerId))
            {
                continue;
            }

            // Skips turns already on the target with the diarization source, so unchanged turns
            // cause no write.
            if (row.SpeakerId == speakerId && row.Source == UtteranceSpeakerSource.Diarization)
            {
                continue;
            }

            idParameter.Value = row.Id;
            speakerParameter.Value = speakerId;
            assign.ExecuteNonQuery();
        }
    }

    /// <summary>A stored turn with the cluster the result assigned it.</summary>
    private sealed record Row(
        long Id,
        long Sequence,
        long SpeakerId,
        UtteranceSpeakerSource Source,
        int? Cluster,
        bool IsAnchor,
        long Duration);
}
