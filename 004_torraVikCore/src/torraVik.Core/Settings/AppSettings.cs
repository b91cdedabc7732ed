namespace torraVik.Core.Settings;

/// <summary>
/// Настройки приложения.
/// </summary>
public sealed record AppSettings
{
    /// <summary>Текущая версия схемы настроек.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Минимальная версия файла настроек, из которого возможна миграция.
    /// </summary>
    public const int MinMigratableSchemaVersion = 1;

    public RecordingSettings Recording { get; init; } = new();
    public AppearanceSettings Appearance { get; init; } = new();
    public WindowSettings Windows { get; init; } = new();
    public FirstRunSettings FirstRun { get; init; } = new();
    public LicenseSettings License { get; init; } = new();
    public SupportSettings Support { get; init; } = new();
    public OverlapSettings Overlaps { get; init; } = new();
}

/// <summary>
/// Настройки обработки перекрытых голосов.
/// </summary>
public sealed record OverlapSettings
{
    /// <summary>
    /// Обрабатывать перекрытия автоматически после записи.
    /// </summary>
    public bool AutoProcess { get; init; }
}

/// <summary>
/// Состояние мастера первого запуска.
/// </summary>
public sealed record FirstRunSettings
{
    /// <summary>True, если пользователь завершил мастер.</summary>
    public bool Completed { get; init; } = false;
}

/// <summary>
/// Настройки лицензии.
/// </summary>
public sealed record LicenseSettings
{
    /// <summary>Тип использования.</summary>
    public UsageType Usage { get; init; }

    /// <summary>
    /// Принятое пользователем EULA.
    /// </summary>
    public string? AcceptedEula { get; init; } = null;
}
