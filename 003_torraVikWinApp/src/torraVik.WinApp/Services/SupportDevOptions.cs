using torraVik.Core.Support;

namespace torraVik.WinApp.Services;

/// <summary>
/// Параметры разработки страницы поддержки. Действуют только в экземпляре, открытом из клона репозитория.
/// В установленной сборке переход всегда выполняется через оболочку.
/// </summary>
public sealed record SupportDevOptions(ExternalPageMode Mode)
{
    /// <summary>Переменная среды, выбирающая режим перехода в клоне репозитория.</summary>
    public const string OpenPageVariable = "TALVETEC_DEV_OPEN_PAGE";

    public IReadOnlyList<string> Notes { get; init; } = [];

    public static SupportDevOptions Resolve(AppPaths paths, Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        string? rawValue = getEnvironmentVariable(OpenPageVariable);
        // A blank value counts as unset. Trimming lets " Shell " match.
        rawValue = string.IsNullOrWhiteSpace(rawValue) ? null : rawValue.Trim();

        // Установленная копия всегда открывает страницу через оболочку, даже при заданном переключателе.
        if (paths.RepositoryRoot is null)
        {
            return new(ExternalPageMode.Shell)
            {
                Notes = rawValue is null
                    ? []
                    : [$"{OpenPageVariable} игнорируется: приложение запущено не из клона репозитория."]
            };
        }

        if (rawValue is null)
        {
            // Inside a clone, the default with no variable set is DevRecord, not the shell.
            return new(ExternalPageMode.DevRecord);
        }

        if (string.Equals(rawValue, "fail", StringComparison.OrdinalIgnoreCase))
        {
            return new(ExternalPageMode.DevFail);
        }

        if (string.Equals(rawValue, "shell", StringComparison.OrdinalIgnoreCase))
        {
            return new(ExternalPageMode.Shell);
        }

        // Any other value, for example "record", falls back to DevRecord and leaves a note.
        return new(ExternalPageMode.DevRecord) { Notes = [$"{OpenPageVariable} игнорируется: допустимы значения fail и shell."] };
    }

    /// <summary>Собирает механизм перехода для выбранного режима.</summary>
    public IExternalPageOpener CreateOpener(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // DevFail and DevRecord both use DevPageOpener. The flag is true only for DevFail.
        return Mode is ExternalPageMode.Shell
            ? ShellPageOpener.Instance
            : new DevPageOpener(paths.AppDataDirectory, Mode is ExternalPageMode.DevFail);
    }
}
