using System.Net;
using System.Net.Http.Headers;

namespace torraVik.Network;

/// <summary>
/// HTTP-обработчик источника загрузки: отдаёт файлы каталога с поддержкой Range-запросов и ограничивает скорость.
/// Скорость ограничивается потоком: данные отдаются порциями примерно по 50 мс передачи.
/// </summary>
internal sealed class DirectorySourceHandler : HttpMessageHandler
{
    /// <summary>База для URL вида https://model-source.invalid/имя-файла.</summary>
    public static readonly Uri BaseAddress = new("https://model-source.invalid/");

    /// <summary>Файл-метка статуса (внутри подкаталога источника), в нём код HTTP, например "502" или "429".</summary>
    public const string StatusFileName = "_status";

    /// <summary>Файл-метка задержки (внутри подкаталога источника). В нём одно число секунд.</summary>
    public const string HangFileName = "_hang";

    /// <summary>Журнал обращений (в корне каталога). Одна строка = один запрос.</summary>
    public const string RequestLogFileName = "requests.log";

    private readonly string _directory;
    private readonly long? _bytesPerSecond;
    private readonly TimeProvider _time;
    private readonly bool _bySource;
    private readonly Lock _logGate = new();

    /// <param name="bySource">
    /// true = каталог источников: первый компонент URL определяет подкаталог;
    /// задержки и статусы берутся из его файлов-меток, обращения пишутся в журнал.
    /// </param>
    public DirectorySourceHandler(string directory, long? bytesPerSecond, TimeProvider time, bool bySource = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = Path.GetFullPath(directory);
        // Zero or a negative rate means no throttling.
        _bytesPerSecond = bytesPerSecond is > 0 ? bytesPerSecond : null;
        _time = time;
        _bySource = bySource;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_bySource)
        {
            var relative = RelativePath(request);
            var segments = relative.Split('/', 2);
            var name = segments[0];
            var sourceDirectory = Path.Combine(_directory, name);
            // A leading dot rejects "." and "..", so a source name cannot point at the root or its
            // parent. An empty name would otherwise combine to the root, which exists.
            if (name.Length == 0 || name.StartsWith('.') || !Directory.Exists(sourceDirectory))
            {
                // Неизвестный источник ведёт себя как недостижимый адрес.
                throw new HttpRequestException(HttpRequestError.NameResolutionError, "Источник-каталог: нет подкаталога источника.");
            }
            // The request is logged before the hang and status markers, so requests answered with
            // an error or cancelled mid-hang are still recorded.
            LogRequest(name, relative.Length > name.Length ? relative[(name.Length + 1)..] : string.Empty, request);
            // Задержка раньше статуса: можно эмулировать зависание перед ответом с ошибкой.
            var hang = ReadMarker(sourceDirectory, HangFileName);
            if (hang is not null && double.TryParse(hang, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hangSeconds) && hangSeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(hangSeconds), _time, cancellationToken).ConfigureAwait(false);
            }
            var marker = ReadMarker(sourceDirectory, StatusFileName);
            // Non-numeric or out-of-range markers are ignored and the file is served. In this mode
            // the file path still includes the source subdirectory.
            if (marker is not null && int.TryParse(marker, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var status) && status is >= 100 and <= 599)
            {
                return new HttpResponseMessage((HttpStatusCode)status);
            }
        }
        return Respond(request);
    }

    /// <summary>Путь запроса относительно базового адреса ("a/b" или "источник/файл" в режиме источников).</summary>
    private static string RelativePath(HttpRequestMessage request)
        => Uri.UnescapeDataString(request.RequestUri!.AbsolutePath).TrimStart('/');

    /// <summary>Текст файла-метки в подкаталоге источника (trim) или null.</summary>
    private static string? ReadMarker(string sourceDirectory, string name)
    {
        try
        {
            var path = Path.Combine(sourceDirectory, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Фиксирует обращение в requests.log каталога через табуляцию: время UTC (ISO 8601),
    /// источник, остаток пути, заголовок Range. При ошибке записи строка тихо теряется.
    /// </summary>
    private void LogRequest(string source, string path, HttpRequestMessage request)
    {
        var range = request.Headers.Range?.ToString() ?? string.Empty;
        var line = string.Join('\t', _time.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture), source, path, range) + Environment.NewLine;
        // The lock stops lines from concurrent requests interleaving. Formatting is done before
        // taking it.
        using var scope = _logGate.EnterScope();
        try
        {
            File.AppendAllText(Path.Combine(_directory, RequestLogFileName), line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* Журнал - лишь диагностика: запрос из-за него не срывается. */ }
    }

    private HttpResponseMessage Respond(HttpRequestMessage request)
    {
        var relative = RelativePath(request);
        var full = Path.GetFullPath(Path.Combine(_directory, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is appended so a sibling directory sharing the prefix does not match. It
        // also stops an empty path resolving to the root itself. GetFullPath has already resolved
        // "..".
        if (!full.StartsWith(_directory + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
        {
            // Выход за пределы каталога или отсутствующий файл - 404.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        var info = new FileInfo(full);
        var length = info.Length;
        // Версия для If-Range (любое изменение файла инвалидирует возобновление, как на реальном сервере).
        var etag = new EntityTagHeaderValue($"\"{length:x}-{info.LastWriteTimeUtc.Ticks:x}\"");
        long start = 0;
        var partial = false;
        var range = request.Headers.Range;
        // Only a single range with a start is honoured. Multiple ranges or suffix ranges get the
        // full 200 body. The range end is ignored, so the response always runs to end of file.
        if (range is { Ranges.Count: 1 } && range.Ranges.First() is { From: { } rangeFrom })
        {
            // A missing If-Range counts as fresh. A date-form If-Range has no entity tag and never
            // matches. A stale validator gives the full 200 body, not 416.
            var fresh = request.Headers.IfRange is not { } ifRange || (ifRange.EntityTag is { } tag && tag.Tag == etag.Tag);
            // This is checked before freshness, so a start at or past the length gives 416 even
            // with a stale If-Range. An empty file with "bytes=0-" also gives 416.
            if (rangeFrom >= length)
            {
                return new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable);
            }
            if (fresh)
            {
                start = rangeFrom;
                partial = true;
            }
        }

        var stream = new ThrottledFileStream(full, start, _bytesPerSecond, _time);
        var response = new HttpResponseMessage(partial ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new StreamContent(stream)
        };
        response.Headers.ETag = etag;
        response.Headers.AcceptRanges.Add("bytes");
        // Example: length 1000 and start 400 give 600 bytes and Content-Range 400-999/1000.
        response.Content.Headers.ContentLength = length - start;
        if (partial)
        {
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, length - 1, length);
        }
        return response;
    }

    /// <summary>Файловый поток с ограничением скорости (окно времени 50 мс, без мгновенного "выплеска" в начале).</summary>
    private sealed class ThrottledFileStream : Stream
    {
        private readonly FileStream _file;
        private readonly long? _bytesPerSecond;
        private readonly TimeProvider _time;
        private readonly long _started;
        private long _sent;

        public ThrottledFileStream(string path, long start, long? bytesPerSecond, TimeProvider time)
        {
            // Others may write or delete the file while it streams. Content-Length is fixed from
            // the length at open.
            _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            _file.Position = start;
            _bytesPerSecond = bytesPerSecond;
            _time = time;
            // Time between creating the response and the first read already counts toward the byte
            // budget.
            _started = time.GetTimestamp();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_bytesPerSecond is not { } rate)
            {
                return await _file.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            // Порции примерно на 50 мс передачи, но не меньше 1024 байт и не больше буфера.
            var limit = (int)Math.Min(Math.Max(rate / 20, 1024), buffer.Length);
            var read = await _file.ReadAsync(buffer[..Math.Min(limit, buffer.Length)], cancellationToken).ConfigureAwait(false);
            _sent += read;
            // Ждём, пока отправленный объём не уложится в заданную скорость; ожидание через TimeProvider.
            var due = TimeSpan.FromSeconds((double)_sent / rate) - _time.GetElapsedTime(_started);
            if (due > TimeSpan.Zero)
            {
                await Task.Delay(due, _time, cancellationToken).ConfigureAwait(false);
            }
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _file.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
