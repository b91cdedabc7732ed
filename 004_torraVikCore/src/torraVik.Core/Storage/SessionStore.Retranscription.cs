/*
 * Rewrites a session's stored transcript after a new recognition pass, and records overlap moments
 * found by diarization, in SQLite transactions on a connection opened per call.
 * ReplaceUtterancesAtomic deletes the target channels' overlap moments, utterances and speakers.
 * It then recreates speakers from cluster mappings and renumbers kept and new utterances together
 * by time, erasing old voice files only after commit. RescanOverlapMoments matches each detection
 * to an utterance of one channel by seq or by position, then upserts its moment and interrupter
 * voices. SearchAsync validates a request and parses its text before queueing the query through
 * RunAsync, and SearchConditions builds the SQL filter fragment.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using torraVik.Core.Transcription;
using torraVik.Core.Transcription.Retranscription;
namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
	    /// <summary>
	    /// Атомарно заменяет реплики и говорящих выбранных каналов одной транзакцией:
	    /// удаляются моменты перекрытий, реплики и говорящие этих каналов, затем создаются
	    /// новые говорящие и реплики. Сохранённые реплики другого канала вместе с новыми
	    /// заново нумеруются по времени начала. Если на любом шаге возникает ошибка,
	    /// транзакция откатывается и старые WAV-файлы отделённых голосов не удаляются.
	    /// </summary>
	    private IReadOnlyList<string> ReplaceUtterancesAtomic(
	        long sessionId,
	        IReadOnlyList<RetranscribedUtterance> newUtterances,
	        IReadOnlyList<SpeakerMappingResult> speakerMappings,
	        RetranscriptionTargetChannel targetChannel,
	        CancellationToken cancellationToken)
    {
	        // Null inputs throw before any connection is opened, so nothing is read or changed.
	        ArgumentNullException.ThrowIfNull(newUtterances);
	        ArgumentNullException.ThrowIfNull(speakerMappings);
        // Both the connection and the transaction are disposed at method exit. Disposing a
        // SqliteTransaction without Commit rolls it back, so any exception or cancellation below
        // leaves the database as it was.
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
	        // The guard row is always read with the Loopback kind, whatever channel is targeted.
	        // It goes to EnsureNotRecording before any row is touched.
	        var channel = ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
	            EnsureNotRecording(channel, sessionId);
	            cancellationToken.ThrowIfCancellationRequested();

	            // Both lists Microphone before Loopback. This order decides which channel's
	            // default speaker is created first further down. An undefined enum value throws
	            // before any delete runs.
	            List<AudioChannelKind> targetChannels = targetChannel switch
		            {
		                RetranscriptionTargetChannel.Loopback => [AudioChannelKind.Loopback],
		                RetranscriptionTargetChannel.Microphone => [AudioChannelKind.Microphone],
		                RetranscriptionTargetChannel.Both => [AudioChannelKind.Microphone, AudioChannelKind.Loopback],
		                _ => throw new ArgumentOutOfRangeException(nameof(targetChannel)),
		            };

	            // Paths must be collected before the moments are deleted, because the rows holding
	            // them are gone afterwards. The list drives the file erase after commit and is
	            // also the return value.
	            var staleSeparatedVoicePaths = new List<string>();
                foreach (var targetChannelKind in targetChannels)
                {
                    using var selectVoices = connection.CreateCommand();
                    selectVoices.Transaction = transaction;
                    // voice_path — путь относительно корня хранилища. Выбираются только
                    // голоса целевых каналов, файлы других каналов не затрагиваются.
	                    selectVoices.CommandText = """
	                        SELECT voice_path FROM overlap_moments
	                        WHERE session_id = $session AND channel = $channel AND voice_path IS NOT NULL
	                        """;
	                    selectVoices.Parameters.AddWithValue("$session", sessionId);
	                    selectVoices.Parameters.AddWithValue("$channel", (int)targetChannelKind);
                    using var reader = selectVoices.ExecuteReader();
                    while (reader.Read())
                    {
                        // NULL, empty and whitespace-only paths are skipped, so only usable
                        // relative paths reach the file erase loop.
                        if (!reader.IsDBNull(0))
                        {
                            var path = reader.GetString(0);
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                staleSeparatedVoicePaths.Add(path);
                            }
                        }
                    }
                }

                // Moments are removed per target channel only. For a single target, the other
                // channel's moments stay in place.
                foreach (var targetChannelKind in targetChannels)
                {
                    using var deleteMoments = connection.CreateCommand();
                    deleteMoments.Transaction = transaction;
                    deleteMoments.CommandText =
                        "DELETE FROM overlap_moments WHERE session_id = $session AND channel = $channel";
                    deleteMoments.Parameters.AddWithValue("$session", sessionId);
                    deleteMoments.Parameters.AddWithValue("$channel", (int)targetChannelKind);
                    deleteMoments.ExecuteNonQuery();
                }

                // The session-wide overlap marker is cleared only when both channels are replaced.
                // With one target, the marker stays while the other channel's moments remain.
                if (targetChannel == RetranscriptionTargetChannel.Both)
                {
                    using var deleteOverlapRecord = connection.CreateCommand();
                    deleteOverlapRecord.Transaction = transaction;
                    deleteOverlapRecord.CommandText = "DELETE FROM session_overlaps WHERE session_id = $session";
                    deleteOverlapRecord.Parameters.AddWithValue("$session", sessionId);
                    deleteOverlapRecord.ExecuteNonQuery();
                }

                cancellationToken.ThrowIfCancellationRequested();
	                // Stays empty for Both, since no channel is kept.
	                var preserved = new List<PreservedUtterance>();
	                if (targetChannel != RetranscriptionTargetChannel.Both)
	                {
	                    // Сохраняются реплики другого канала: его не распознают заново.
	                    var keptChannel = targetChannel == RetranscriptionTargetChannel.Loopback
	                        ? AudioChannelKind.Microphone
	                        : AudioChannelKind.Loopback;
		                    using var select = connection.CreateCommand();
		                    select.Transaction = transaction;
		                    // Columns 6, 8 and 9 may be NULL and are read through IsDBNull. Text
		                    // and speaker_source are read as non-null. Rows come back in time
		                    // order, but their final seq is decided later by the merged sort.
		                    select.CommandText = """
		                        SELECT id, seq, speaker_id, start_ms, end_ms, published_ms, latency_ms, text, recognized_text, edited_at_ms, speaker_source
		                        FROM utterances
		                        WHERE session_id = $session AND channel = $channel
		                        ORDER BY start_ms, seq
		                        """;
		                    select.Parameters.AddWithValue("$session", sessionId);
		                    select.Parameters.AddWithValue("$channel", (int)keptChannel);
		                    using var reader = select.ExecuteReader();
		                    while (reader.Read())
		                    {
		                        preserved.Add(new PreservedUtterance(
		                            reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2),
		                            reader.GetInt64(3), reader.GetInt64(4), reader.GetInt64(5),
		                            reader.IsDBNull(6) ? null : reader.GetInt64(6),
		                            reader.GetString(7),
		                            reader.IsDBNull(8) ? null : reader.GetString(8),
		                            reader.IsDBNull(9) ? null : reader.GetInt64(9),
		                            reader.GetInt32(10),
		                            keptChannel));
		                    }
	                }

                // After these deletes, only the kept channel's utterances remain in the session.
                // That is what the seq shift below relies on.
                foreach (var targetChannelKind in targetChannels)
                {
                    using var deleteUtterances = connection.CreateCommand();
                    deleteUtterances.Transaction = transaction;
                    deleteUtterances.CommandText = "DELETE FROM utterances WHERE session_id = $session AND channel = $channel";
                    deleteUtterances.Parameters.AddWithValue("$session", sessionId);
                    deleteUtterances.Parameters.AddWithValue("$channel", (int)targetChannelKind);
                    deleteUtterances.ExecuteNonQuery();
                }

                cancellationToken.ThrowIfCancellationRequested();

                foreach (var targetChannelKind in targetChannels)
                {
                    using var deleteSpeakers = connection.CreateCommand();
                    deleteSpeakers.Transaction = transaction;
                    deleteSpeakers.CommandText =
                        "DELETE FROM speakers WHERE session_id = $session AND channel = $channel";
                    deleteSpeakers.Parameters.AddWithValue("$session", sessionId);
                    deleteSpeakers.Parameters.AddWithValue("$channel", (int)targetChannelKind);
                    deleteSpeakers.ExecuteNonQuery();
                }

	                // clusterToSpeakerId maps a (channel, cluster) pair to the new speaker row.
	                // channelDefaultSpeakerId holds the speaker used when an utterance's cluster
	                // has no mapping. createdMappings skips repeated mappings for the same pair.
	                var clusterToSpeakerId = new Dictionary<(AudioChannelKind Channel, int Cluster), long>();
	                var channelDefaultSpeakerId = new Dictionary<AudioChannelKind, long>();
	                var createdMappings = new HashSet<(AudioChannelKind Channel, int Cluster)>();
	                var systemSpeakerUsed = false;
	                // The target channels' speakers were already deleted, so this only finds a
	                // role 0 speaker on the kept channel. In that case no new speaker may take
	                // that role.
	                using (var existingSystemSpeaker = connection.CreateCommand())
	                {
	                    existingSystemSpeaker.Transaction = transaction;
	                    existingSystemSpeaker.CommandText = "SELECT 1 FROM speakers WHERE session_id = $session AND role = 0";
	                    existingSystemSpeaker.Parameters.AddWithValue("$session", sessionId);
	                    systemSpeakerUsed = existingSystemSpeaker.ExecuteScalar() is not null;
	                }

                // Mappings for channels that are not targeted are ignored.
                foreach (var mapping in speakerMappings.Where(m => targetChannels.Contains(m.Channel)))
                {
	                    var key = (mapping.Channel, mapping.NewCluster);
	                    // The first mapping for a given (channel, cluster) wins; later duplicates
	                    // create no speaker and do not change the default.
	                    if (!createdMappings.Add(key))
	                    {
	                        continue;
	                    }

	                    var role = mapping.Role;
	                    // Example: two mappings with role Me, clusters 0 and 1, and no existing
	                    // role 0 speaker. Cluster 0 keeps Me and sets the flag, and cluster 1 is
	                    // stored with the Microphone role.
	                    if (role == (int)SpeakerRole.Me)
	                    {
	                        // Говорящий «Я» (role = 0) в сессии может быть только один;
	                        // остальные получают роль говорящего у микрофона.
	                        if (systemSpeakerUsed)
	                        {
	                            role = (int)SpeakerRole.Microphone;
	                        }
	                        else
	                        {
	                            systemSpeakerUsed = true;
	                        }
	                    }

	                    using var speaker = connection.CreateCommand();
	                    speaker.Transaction = transaction;
	                    speaker.CommandText = """
	                        INSERT INTO speakers (session_id, channel, role, cluster, display_name)
	                        VALUES ($session, $channel, $role, $cluster, $displayName)
	                        RETURNING id
	                        """;
	                    speaker.Parameters.AddWithValue("$session", sessionId);
	                    speaker.Parameters.AddWithValue("$channel", (int)mapping.Channel);
	                    speaker.Parameters.AddWithValue("$role", role);
	                    // A negative cluster is stored as NULL. The dictionary key still uses the
	                    // negative value, so utterances carrying that cluster still find this
	                    // speaker.
	                    speaker.Parameters.AddWithValue("$cluster", mapping.NewCluster >= 0 ? mapping.NewCluster : DBNull.Value);
	                    speaker.Parameters.AddWithValue(
	                        "$displayName",
	                        string.IsNullOrEmpty(mapping.DisplayName) ? DBNull.Value : mapping.DisplayName);
	                    // RETURNING id makes ExecuteScalar yield the new row id as a long.
	                    var id = (long)speaker.ExecuteScalar()!;
	                    clusterToSpeakerId[key] = id;
	                    // TryAdd keeps the first speaker created for each channel, in mapping
	                    // order, as that channel's fallback.
	                    channelDefaultSpeakerId.TryAdd(mapping.Channel, id);
                }

                // Any target channel left without a speaker gets one with cluster 0. Loopback gets
                // the Remote role and Microphone gets Me. This guarantees every target channel has
                // a fallback speaker before utterances are inserted.
                foreach (var targetChannelKind in targetChannels)
                {
                    if (!channelDefaultSpeakerId.ContainsKey(targetChannelKind))
                    {
	                    var role = targetChannelKind == AudioChannelKind.Loopback
	                        ? (int)SpeakerRole.Remote
	                        : (int)SpeakerRole.Me;
	                    if (role == (int)SpeakerRole.Me)
	                    {
	                        systemSpeakerUsed = true;
	                    }

	                    using var speaker = connection.CreateCommand();
	                    speaker.Transaction = transaction;
	                    speaker.CommandText = """
	                        INSERT INTO speakers (session_id, channel, role, cluster, display_name)
	                        VALUES ($session, $channel, $role, 0, NULL)
	                        RETURNING id
	                        """;
	                    speaker.Parameters.AddWithValue("$session", sessionId);
	                    speaker.Parameters.AddWithValue("$channel", (int)targetChannelKind);
	                    speaker.Parameters.AddWithValue("$role", role);
                    var id = (long)speaker.ExecuteScalar()!;
                    clusterToSpeakerId[(targetChannelKind, 0)] = id;
                    channelDefaultSpeakerId[targetChannelKind] = id;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Старые реплики сначала временно переносятся выше диапазона обычных
                // последовательных номеров, чтобы новая нумерация не пересекалась со
                // старыми seq при любом порядке UPDATE.
                if (preserved.Count > 0)
                {
                    using var shiftExisting = connection.CreateCommand();
                    shiftExisting.Transaction = transaction;
                    // With Both, every session row was deleted and this block does not run.
                    // Example: kept seqs 1 to 5 become 1000001 to 1000005, so writing seq 3 to any
                    // row never meets an old 3.
                    shiftExisting.CommandText = "UPDATE utterances SET seq = seq + 1000000 WHERE session_id = $session";
                    shiftExisting.Parameters.AddWithValue("$session", sessionId);
                    shiftExisting.ExecuteNonQuery();
                }

                // Kept and new items share one list, so both channels are numbered together in a
                // single pass.
                var sequence = new List<TranscriptItem>(preserved.Count + newUtterances.Count);
	                foreach (var item in preserved)
	                {
	                    sequence.Add(TranscriptItem.FromExisting(item));
	                }

	                // New utterances for channels that are not targeted are dropped. Every
	                // remaining item therefore has a fallback speaker.
	                foreach (var utterance in newUtterances.Where(u => targetChannels.Contains(u.Channel)))
	                {
	                    sequence.Add(TranscriptItem.FromNew(utterance));
	                }

	                // Items are ordered by start, then end, then the channel's enum value.
	                // Example: two items both start at 1000 ms and end at 1500 and 1800; the 1500
	                // one comes first. List.Sort is not stable, so items equal on all three keys
	                // have no fixed order.
	                sequence.Sort(static (a, b) =>
                {
                    var result = a.StartMs.CompareTo(b.StartMs);
                    if (result != 0)
                    {
                        return result;
                    }

                    result = a.EndMs.CompareTo(b.EndMs);
                    return result != 0 ? result : a.Channel.CompareTo(b.Channel);
                });

                // A single timestamp is shared by every inserted published_ms and by the session's
                // retranscribed_at_ms.
                var now = TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
                for (var index = 0; index < sequence.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Numbering is 1-based and has no gaps. Example: the third item after sorting
                    // gets seq 3.
                    var seq = index + 1L;
                    var item = sequence[index];
                    // Kept rows only get their new seq. Speaker, text, edit time and other columns
                    // are left untouched.
                    if (item.IsExisting)
                    {
                        using var update = connection.CreateCommand();
                        update.Transaction = transaction;
                        update.CommandText = "UPDATE utterances SET seq = $seq WHERE id = $id";
                        update.Parameters.AddWithValue("$seq", seq);
                        update.Parameters.AddWithValue("$id", item.ExistingId);
                        update.ExecuteNonQuery();
                        continue;
                    }

	                    var utterance = item.NewUtterance!;
		                    // If the utterance has a cluster and a speaker was created for that
		                    // (channel, cluster), that speaker is used. Otherwise the channel's
		                    // fallback is used, which exists for every target channel.
		                    var speakerId = utterance.Cluster is { } cluster && clusterToSpeakerId.TryGetValue((utterance.Channel, cluster), out var mapped)
		                        ? mapped
		                        : channelDefaultSpeakerId[utterance.Channel];
	                    using var insert = connection.CreateCommand();
	                    insert.Transaction = transaction;
	                    // text and recognized_text both get the recognized string, and
	                    // speaker_source is 0. latency_ms and edited_at_ms are omitted from the
	                    // insert.
	                    insert.CommandText = """
	                        INSERT INTO utterances (session_id, seq, channel, speaker_id, start_ms, end_ms, published_ms, text, recognized_text, speaker_source)
	                        VALUES ($session, $seq, $channel, $speaker, $start, $end, $published, $text, $recognized, 0)
	                        RETURNING id
	                        """;
	                    insert.Parameters.AddWithValue("$session", sessionId);
	                    insert.Parameters.AddWithValue("$seq", seq);
	                    insert.Parameters.AddWithValue("$channel", (int)utterance.Channel);
	                    insert.Parameters.AddWithValue("$speaker", speakerId);
                    insert.Parameters.AddWithValue("$start", utterance.StartMs);
                    insert.Parameters.AddWithValue("$end", utterance.EndMs);
                    insert.Parameters.AddWithValue("$published", now);
                    insert.Parameters.AddWithValue("$text", utterance.Text);
                    insert.Parameters.AddWithValue("$recognized", utterance.Text);
                    var rowid = (long)insert.ExecuteScalar()!;
                    // The search row reuses the utterance id as its rowid and stores the
                    // normalized text, tying the index entry to that utterance.
                    using var search = connection.CreateCommand();
                    search.Transaction = transaction;
                    search.CommandText = "INSERT INTO utterance_search (rowid, terms) VALUES ($id, $terms)";
                    search.Parameters.AddWithValue("$id", rowid);
                    search.Parameters.AddWithValue("$terms", SearchText.Normalize(utterance.Text));
                    search.ExecuteNonQuery();
                }

                // Marks the session as retranscribed, using the same timestamp as the new
                // utterances.
                using (var marker = connection.CreateCommand())
                {
                    marker.Transaction = transaction;
                    marker.CommandText = "UPDATE sessions SET retranscribed_at_ms = $now WHERE id = $session";
                    marker.Parameters.AddWithValue("$now", now);
                    marker.Parameters.AddWithValue("$session", sessionId);
                    marker.ExecuteNonQuery();
                }

                // This is the last point where cancellation undoes the work. After Commit the
                // changes stand.
                cancellationToken.ThrowIfCancellationRequested();
                transaction.Commit();
                // The callback runs after commit, before any voice file is touched.
                _afterUtteranceUpdate?.Invoke();

                // Только после успешного COMMIT удаляются уже ненужные старые голосовые файлы.
                foreach (var relativePath in staleSeparatedVoicePaths)
                {
                    // Stored paths use forward slashes and are turned into platform separators
                    // under the storage root.
                    var fullPath = Path.Combine(RootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
                    try
                    {
                        if (File.Exists(fullPath))
                        {
                            SecureFileErase.Erase(fullPath, _erase);
                            // After erasing a file, its directory is passed for removal when it is
                            // left empty.
                            DiarizationRecovery.RemoveEmptyDirectory(Path.GetDirectoryName(fullPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Не удалось стереть файл устаревшего отделённого голоса: {Path}", fullPath);
                    }
                }

	                // The list holds every collected path, including files that were already
	                // missing or failed to erase.
	                return staleSeparatedVoicePaths.AsReadOnly();
    }

            /// <summary>
            /// Public entry point that runs the synchronous rescan through RunAsync.
            /// </summary>
            public Task<int> RescanOverlapMomentsAsync(long sessionId, AudioChannelKind channel, IReadOnlyList<OverlapDetection> detections, CancellationToken cancellationToken = default)
                => RunAsync(() => RescanOverlapMoments(sessionId, channel, detections, cancellationToken), cancellationToken);

            private int RescanOverlapMoments(long sessionId, AudioChannelKind channel, IReadOnlyList<OverlapDetection> detections, CancellationToken cancellationToken)
            {
                ArgumentNullException.ThrowIfNull(detections);
                using var connection = OpenConnection();
                cancellationToken.ThrowIfCancellationRequested();
                using var transaction = connection.BeginTransaction();

                // Uses the same guard and recording check as the transcript replacement, before
                // anything is written.
                var guard = ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
                EnsureNotRecording(guard, sessionId);

                // The list holds the channel's utterance ids and seqs in start order. A list
                // position serves as a fallback reference when a detection's number is not a
                // stored seq.
                var speakers = new List<(long Id, long Sequence)>();
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = """
                        SELECT id, seq FROM utterances WHERE session_id = $session AND channel = $channel ORDER BY start_ms, seq
                        """;
                    command.Parameters.AddWithValue("$session", sessionId);
                    command.Parameters.AddWithValue("$channel", (int)channel);
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        speakers.Add((reader.GetInt64(0), reader.GetInt64(1)));
                    }
                }
                // With no utterances or no detections, the empty transaction is committed and 0 is
                // returned. No session_overlaps marker is written in this case.
                if (speakers.Count is 0 || detections.Count is 0)
                {
                    transaction.Commit();
                    return 0;
                }

                // Seq values must be distinct within the channel, because ToDictionary throws on a
                // duplicate key.
                var map = speakers.ToDictionary(static item => item.Sequence, static item => item.Id);
                var recorded = 0;
                foreach (var detection in detections)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    long? interrupted = null;
                    // Example: a detection with sequence 7 uses the utterance stored with seq 7 if
                    // there is one. Otherwise, if at least eight utterances exist, it uses the
                    // eighth in start order. Otherwise the detection is skipped.
                    if (map.TryGetValue(detection.Sequence, out var utteranceId))
                    {
                        interrupted = utteranceId;
                    }
                    else if (detection.Sequence >= 0 && detection.Sequence < speakers.Count)
                    {
                        var s = speakers[(int)detection.Sequence];
                        interrupted = s.Id;
                    }
                    if (interrupted is null)
                    {
                        continue;
                    }

                    // Отсчёты переводятся в миллисекунды (16 отсчётов на миллисекунду).
                    // Длина не меньше 1 мс, чтобы короткое перекрытие не округлилось до нуля.
                    var overlapStartMs = Math.Max(0L, detection.OverlapStartSample / 16L);
                    var overlapMs = Math.Max(1, detection.OverlapSamples / 16);
                    long momentId;
                    using (var upsert = connection.CreateCommand())
                    {
                        upsert.Transaction = transaction;
                        // At most one moment per interrupted utterance. A repeat detection updates
                        // the existing row and sets its state back to new, and RETURNING id yields
                        // that row's id in both cases.
                        upsert.CommandText = """
                            INSERT INTO overlap_moments (session_id, utterance_id, channel, overlap_start_ms, overlap_ms, more_voices, state)
                            VALUES ($session, $utteranceId, $channel, $start, $ms, $more, 'new')
                            ON CONFLICT (utterance_id) DO UPDATE SET
                                overlap_start_ms = excluded.overlap_start_ms,
                                overlap_ms = excluded.overlap_ms,
                                more_voices = excluded.more_voices,
                                state = 'new'
                            RETURNING id
                            """;
                        upsert.Parameters.AddWithValue("$session", sessionId);
                        upsert.Parameters.AddWithValue("$utteranceId", interrupted.Value);
                        upsert.Parameters.AddWithValue("$channel", (int)channel);
                        upsert.Parameters.AddWithValue("$start", overlapStartMs);
                        upsert.Parameters.AddWithValue("$ms", overlapMs);
                        upsert.Parameters.AddWithValue("$more", detection.MoreVoices ? 1 : 0);
                        momentId = (long)upsert.ExecuteScalar()!;
                        // Counts every upserted moment, so updates to existing moments are
                        // included.
                        recorded++;

                        // Old voice rows are cleared so the ordinals below are rebuilt from 0
                        // without leftovers from an earlier scan.
                        using var clear = connection.CreateCommand();
                        clear.Transaction = transaction;
                        clear.CommandText = "DELETE FROM overlap_moment_voices WHERE moment_id = $momentId";
                        clear.Parameters.AddWithValue("$momentId", momentId);
                        clear.ExecuteNonQuery();
                    }
                    for (var ordinal = 0; ordinal < detection.Interrupters.Count; ordinal++)
                    {
                        var voice = detection.Interrupters[ordinal];
                        long? rep = null;
                        // The representative utterance is resolved the same way as the interrupted
                        // one. If neither lookup matches, a voice row is still inserted with a
                        // NULL utterance_id.
                        if (voice.RepresentativeSequence is { } sequence)
                        {
                            if (map.TryGetValue(sequence, out var id))
                            {
                                rep = id;
                            }
                            else if (sequence >= 0 && sequence < speakers.Count)
                            {
                                rep = speakers[(int)sequence].Id;
                            }
                        }
                        using var insert = connection.CreateCommand();
                        insert.Transaction = transaction;
                        insert.CommandText = """
                            INSERT INTO overlap_moment_voices (moment_id, ordinal, utterance_id) VALUES ($momentId, $ordinal, $repUtteranceId)
                            """;
                        insert.Parameters.AddWithValue("$momentId", momentId);
                        insert.Parameters.AddWithValue("$ordinal", ordinal);
                        insert.Parameters.AddWithValue("$repUtteranceId", rep.HasValue ? rep.Value : DBNull.Value);
                        insert.ExecuteNonQuery();
                    }
                }

                // Records or refreshes the session-wide marker with source diarization and the
                // current time, replacing any earlier source.
                using (var marker = connection.CreateCommand())
                {
                    marker.Transaction = transaction;
                    marker.CommandText = """
                        INSERT INTO session_overlaps (session_id, source, detected_at_ms)
                        VALUES ($session, 'diarization', $now)
                        ON CONFLICT (session_id) DO UPDATE SET source = excluded.source, detected_at_ms = excluded.detected_at_ms
                        """;
                    marker.Parameters.AddWithValue("$session", sessionId);
                    marker.Parameters.AddWithValue("$now", TimeProvider.GetUtcNow().ToUnixTimeMilliseconds());
                    marker.ExecuteNonQuery();
                }

                transaction.Commit();
                // The callback runs only after a successful commit of a non-empty rescan.
                _afterOverlapRecount?.Invoke();
                return recorded;
            }

    /// <summary>
    /// Arguments are checked synchronously before any work is queued. Limit must lie between 1 and
    /// MaxSearchLimit inclusive, and the period and speaker filters are validated before the text
    /// is parsed.
    /// </summary>
    public Task<SearchResults> SearchAsync(SearchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentOutOfRangeException.ThrowIfLessThan(request.Limit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(request.Limit, MaxSearchLimit);
        StartedPeriod.Validate(request.StartedFrom, request.StartedBefore, nameof(request));
        SpeakerNameFilter.Validate(request.SpeakerNames, "request.SpeakerNames");
        var expression = SearchExpression.Parse(request.Text);
        // The disposed check comes after argument validation, so invalid arguments throw argument
        // errors even on a disposed store.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
	        // When the parsed text is empty, no query runs. The result is empty, with zero counts
	        // and the parsed terms.
	        if (expression.IsEmpty)
	        {
	            return Task.FromResult(new SearchResults([], 0, 0, expression.Terms));
	        }

        return RunAsync(() => Search(request, expression), cancellationToken);
    }

	    /// <summary>
	    /// Every non-empty fragment starts with " AND ", so the result can be appended to an
	    /// existing WHERE clause. When no filter is set, the result is an empty string.
	    /// </summary>
	    private static string SearchConditions(SearchRequest request, string alias)
	    {
        // Example: with a session id and alias u, this gives " AND u.session_id = $session". The
        // caller must bind $session.
        var session = request.SessionId is null ? string.Empty : $" AND {alias}.session_id = $session";
        var period = StartedPeriod.Condition(request.StartedFrom, request.StartedBefore);
        var speakers = SpeakerNameFilter.Condition(request.SpeakerNames, $"{alias}.session_id");
        return session
            + (period.Length == 0 ? string.Empty : $" AND {period}")
            + (speakers.Length == 0 ? string.Empty : $" AND {speakers}");
    }
}
