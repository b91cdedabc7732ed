using System.Threading;

namespace torraVik.WinApp.Services;

/// <summary>
/// Открыватель, пишущий в файл вместо браузера — только для самопроверки. Сообщение в статус просто недостаточно
/// проверяемо: без браузера <see cref="IExternalPageOpener"/> возвращает отказ, и проверка видела бы в журнале лишь
/// запись о неоткрывшейся странице. В файле адрес либо есть, либо его нет.
/// </summary>
internal sealed class DevPageOpener : IExternalPageOpener
{
    /// <summary>
    /// No BOM, so the file starts with the first address.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    /// <summary>Имя файла с адресами страниц, по одной ссылке в строке.</summary>
    public const string RecordFileName = "dev-opened-pages.txt";

    private readonly string _directory;
    private readonly bool _fail;
    /// <summary>
    /// Serializes appends within this instance so concurrent calls write whole lines; other
    /// instances writing the same file are not covered.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();

    /// <summary>Создаёт открыватель, пишущий в каталог данных.</summary>
    public DevPageOpener(string appDataDirectory, bool fail)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(appDataDirectory);

        _directory = appDataDirectory;
        _fail = fail;
        RecordFile = System.IO.Path.Combine(appDataDirectory, RecordFileName);
    }

    /// <summary>Где лежит запись об открытых страницах.</summary>
    public string RecordFile { get; }

    /// <inheritdoc />
    public ExternalPageOpenResult Open(string address)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(address);

        // Отказ подставлен: так проверяется и неоткрывшаяся страница.
        if (_fail)
        {
            return ExternalPageOpenResult.Failed(nameof(System.ComponentModel.Win32Exception));
        }

        try
        {
            using System.Threading.Lock.Scope scope = _gate.EnterScope();
            // Created on every call, under the lock, so a data directory deleted between calls is
            // recreated; it does nothing when the directory exists.
            _ = System.IO.Directory.CreateDirectory(_directory);
            System.IO.File.AppendAllText(RecordFile, address + "\n", Utf8NoBom);
            return ExternalPageOpenResult.Success;
        }
        catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Only I/O and access errors become a failure result named by exception type; anything
            // else propagates.
            return ExternalPageOpenResult.Failed(error.GetType().Name);
        }
    }
}
