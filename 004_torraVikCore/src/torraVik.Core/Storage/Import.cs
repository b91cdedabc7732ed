/*
 * Defines result records for importing a session and moving speakers, plus a helper that copies a
 * session's mic and loopback recordings into an "audio/uid" folder under the storage root and
 * records them against the session. CopyAndRegister drives the flow: CopyFiles streams each
 * present source file in chunks, then the root is rescanned for this uid and every file found is
 * registered in one transaction. On cancellation, or on an IO, access or SQLite error, the target
 * folder is erased, a message is added to the caller's problems list and an empty list is
 * returned.
 */
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

public sealed record ImportOutcome(
    ImportStatus Status,
    long SessionId,
    string SourcePath,
    int Utterances,
    int Events,
    int SkippedLines,
    IReadOnlyList<StoredAudioFile> Audio,
    IReadOnlyList<string> Problems);

public sealed record SpeakerMoveOutcome(
    long SessionId,
    StoredSpeaker Target,
    int Moved,
    int Unchanged);

internal sealed record JsonlSession(
    Output.SessionInfo Header,
    IReadOnlyList<Transcription.TranscriptEvent> Events,
    int SkippedLines,
    string Sha256);

internal static class ImportAudioCopier
{
    private const int BufferBytes = 1024 * 1024;

    public static IReadOnlyList<ScannedAudioFile> CopyAndRegister(
        SqliteConnection connection,
        string rootDirectory,
        string uid,
        long sessionId,
        string sourceDirectory,
        List<string> problems,
        CancellationToken cancellationToken,
        EraseHooks? erase = null)
    {
        var target = Path.Combine(rootDirectory, "audio", uid);
        try
        {
            // When neither known file exists in the source directory, no folder is created and
            // nothing is scanned or registered.
            if (!CopyFiles(sourceDirectory, target, cancellationToken)) return Array.Empty<ScannedAudioFile>();
            // What gets registered comes from a rescan of the root for this uid, not from the
            // names just copied.
            var files = AudioFileScanner.Scan(rootDirectory, uid);
            Register(connection, sessionId, files);
            return files;
        }
        catch (OperationCanceledException)
        {
            Remove(target, erase);
            problems.Add("копирование аудио отменено: сессия импортирована без аудио");
            return Array.Empty<ScannedAudioFile>();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or SqliteException)
        {
            Remove(target, erase);
            problems.Add("не удалось скопировать аудио из " + sourceDirectory + ": " + exc.Message);
            return Array.Empty<ScannedAudioFile>();
        }
    }

    private static bool CopyFiles(string sourceDirectory, string target, CancellationToken cancellationToken)
    {
        var any = false;
        foreach (var name in FileNames)
        {
            var copied = Path.Combine(sourceDirectory, name);
            if (!File.Exists(copied)) continue;
            // Cancellation is checked only once a file is actually found, so a source with no
            // recordings never throws here.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(target);
            Copy(copied, Path.Combine(target, name), cancellationToken);
            any = true;
        }
        return any;
    }

    private static void Copy(string source, string destination, CancellationToken cancellationToken)
    {
        // FileShare.ReadWrite+Delete: запись другой копии или проигрывание
        // исходного файла не должно ломать перенос.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 1, FileOptions.SequentialScan);
        // CreateNew throws IOException if the destination already exists; the caller's catch then
        // erases the whole target folder.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, bufferSize: 1);
        var buffer = new byte[BufferBytes];
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked after every chunk read, so a cancel stops within one megabyte and the
            // partial copy is erased by the caller.
            cancellationToken.ThrowIfCancellationRequested();
            output.Write(buffer, 0, count);
        }
        // Forces the data to disk before the folder is rescanned and registered.
        output.Flush(flushToDisk: true);
    }

    private static void Register(SqliteConnection connection, long sessionId,
                                 IReadOnlyList<ScannedAudioFile> files)
    {
        // All files are registered or none; a throw leaves the transaction uncommitted when it is
        // disposed.
        using var transaction = connection.BeginTransaction();
        foreach (var file in files)
            AudioFileRegistry.Register(connection, transaction, sessionId, file);
        transaction.Commit();
    }

    private static void Remove(string directory, EraseHooks? erase) =>
        SecureFileErase.EraseDirectory(directory, erase);

    private static readonly string[] FileNames = { "mic.wav", "loopback.wav" };
}
