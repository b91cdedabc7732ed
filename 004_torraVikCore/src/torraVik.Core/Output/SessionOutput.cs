/*
 * Creates a per-session directory under a root, named after the session start time, and writes
 * each transcript event to a JSONL file and a Markdown file inside it. Filesystem failures are not
 * thrown. They are collected as text in Failures, and the affected file is simply left out or
 * switched off. Callers create the output with CreateAsync, call WriteAsync for each event, and
 * finally call DisposeAsync. A file that fails while writing stops receiving events, and the other
 * file keeps going.
 */
using System.Globalization;
using System.IO;
using torraVik.Core.Transcription;

namespace torraVik.Core.Output;

/// <summary>Каталог результатов одной сессии: JSONL и Markdown пишутся параллельно.</summary>
public sealed class SessionOutput : IAsyncDisposable
{
    /// <summary>Имя файла машинной выгрузки внутри каталога сессии.</summary>
    public const string JsonlFileName = "transcript.jsonl";

    /// <summary>Имя файла читаемой выгрузки внутри каталога сессии.</summary>
    public const string MarkdownFileName = "transcript.md";

    /// <summary>
    /// Targets that were opened successfully. A target is never removed from the list; it is only
    /// marked Disabled.
    /// </summary>
    private readonly List<OutputTarget> _targets;
    /// <summary>
    /// Failure descriptions in arrival order: failures from creation first, then those from
    /// writing.
    /// </summary>
    private readonly List<string> _failures = [];

    internal SessionOutput(
        string directoryPath,
        IEnumerable<OutputTarget> targets,
        IEnumerable<string> initialFailures)
    {
        DirectoryPath = directoryPath;
        _targets = targets.ToList();
        _failures.AddRange(initialFailures);
    }

    /// <summary>Непустой путь каталога сессии.</summary>
    public string DirectoryPath { get; }

    /// <summary>Сбои создания каталога, открытия и записи файлов.</summary>
    public IReadOnlyList<string> Failures => _failures;

    /// <summary>
    /// Создает каталог сессии и открывает оба файла. Иммутабельность касается только
    /// имени уже существующего каталога: при коллизии берется следующий суффикс.
    /// Сбои создания каталога и открытия файлов заметаются в <see cref="Failures"/>.
    /// </summary>
    public static Task<SessionOutput> CreateAsync(string rootDirectory, SessionInfo info, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ArgumentNullException.ThrowIfNull(info);

        // The filesystem work is synchronous, so it runs on the thread pool. The token can only
        // stop the task before it starts.
        return Task.Run(() => Create(rootDirectory, info), cancellationToken);
    }

    private static SessionOutput Create(string rootDirectory, SessionInfo info)
    {
        var failures = new List<string>();
        var targets = new List<OutputTarget>();

        var root = Path.GetFullPath(rootDirectory);

        // The invariant culture and the fixed pattern make the directory name independent of the
        // machine's locale.
        var timestamp = info.StartedAt.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        // The first attempt uses the bare timestamp, and later attempts append a suffix:
        // timestamp, timestamp_2, timestamp_3, and so on until a free name is found.
        for (var suffix = 1; ; suffix++)
        {
            var directory = Path.Combine(root, suffix == 1 ? timestamp : $"{timestamp}_{suffix}");
            // A file with the same name also blocks that name, so the suffix advances past it.
            if (Directory.Exists(directory) || File.Exists(directory))
            {
                continue;
            }

            FileStream jsonlStream;
            try
            {
                Directory.CreateDirectory(directory);
                // Первый файл открывается с режимом CreateNew: при гонке двух процессов очередной
                // каталог может забрать другой процесс, и тогда берется следующий суффикс.
                jsonlStream = OpenNew(Path.Combine(directory, JsonlFileName));
            }
            catch (IOException) when (File.Exists(Path.Combine(directory, JsonlFileName)))
            {
                // The JSONL file already exists, so another creator took this directory between
                // the check and the open. The loop moves on to the next suffix.
                continue;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Any other failure ends the search. The returned output has no targets, and its
                // DirectoryPath points at a directory that may not exist.
                failures.Add($"каталог результатов {directory}: {exception.Message}");
                return new SessionOutput(directory, targets, failures);
            }

            // The JSONL stream is already open, so this overload only wraps it in a writer. The
            // Markdown file is opened by path, so if it fails the session still keeps JSONL.
            AddTarget(targets, failures, JsonlFileName, jsonlStream,
                stream => new JsonlTranscriptWriter(stream, info));
            AddTarget(targets, failures, MarkdownFileName, Path.Combine(directory, MarkdownFileName),
                stream => new MarkdownTranscriptWriter(stream, info));
            return new SessionOutput(directory, targets, failures);
        }
    }

    /// <summary>
    /// Пишет событие во все еще живые файлы. Сбой файла отключает его, о нем сообщает
    /// возвращенное описание, а второй файл и дальнейшие события продолжают работать.
    /// </summary>
    public async ValueTask<string?> WriteAsync(TranscriptEvent transcriptEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transcriptEvent);

        // Allocated only on the first failure, so a fully successful write returns null.
        List<string>? fresh = null;
        foreach (var target in _targets)
        {
            if (target.Disabled)
            {
                continue;
            }

            try
            {
                await target.Writer.WriteAsync(transcriptEvent, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The flag is set before disposal so that later events skip this target even if
                // closing it also fails.
                target.Disabled = true;
                var description = $"{target.Name}: {exception.Message}";
                _failures.Add(description);
                (fresh ??= []).Add(description);
                await DisposeQuietlyAsync(target.Writer).ConfigureAwait(false);
            }
        }

        // Two failures in one call come back as "name1: msg1; name2: msg2".
        return fresh is null ? null : string.Join("; ", fresh);
    }

    /// <summary>Закрывает файлы сессии; сбои закрытия не выбрасываются.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var target in _targets)
        {
            if (target.Disabled)
            {
                continue;
            }

            // Marking every target disabled makes a second DisposeAsync a no-op, and it stops
            // WriteAsync from using closed writers.
            target.Disabled = true;
            await DisposeQuietlyAsync(target.Writer).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// CreateNew throws IOException when the file exists, so existing files are never overwritten.
    /// FileShare.Read lets other processes read the files while they are being written.
    /// </summary>
    private static FileStream OpenNew(string path) => new(
        path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, bufferSize: 4096, FileOptions.Asynchronous);

    private static void AddTarget(
        List<OutputTarget> targets,
        List<string> failures,
        string name,
        string path,
        Func<Stream, ITranscriptWriter> createWriter)
    {
        FileStream stream;
        try
        {
            stream = OpenNew(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failures.Add($"{name}: {exception.Message}");
            return;
        }

        AddTarget(targets, failures, name, stream, createWriter);
    }

    private static void AddTarget(
        List<OutputTarget> targets,
        List<string> failures,
        string name,
        FileStream stream,
        Func<Stream, ITranscriptWriter> createWriter)
    {
        try
        {
            // If building the writer fails, no writer owns the stream, so it is closed here.
            targets.Add(new OutputTarget(name, createWriter(stream)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            stream.Dispose();
            failures.Add($"{name}: {exception.Message}");
        }
    }

    private static async ValueTask DisposeQuietlyAsync(ITranscriptWriter writer)
    {
        try
        {
            // IO and access errors during close are dropped, because the caller has nowhere to
            // report them.
            await writer.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal sealed class OutputTarget(string name, ITranscriptWriter writer)
    {
        public string Name { get; } = name;

        public ITranscriptWriter Writer { get; } = writer;

        public bool Disabled { get; set; }
    }
}
