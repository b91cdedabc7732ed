namespace torraVik.Core.Settings;

/// <summary>Чем закончилось чтение файла настроек.</summary>
public enum AppSettingsLoadStatus
{
    /// <summary>Файл прочитан.</summary>
    Loaded,

    /// <summary>Файла нет (первый запуск): настройки по умолчанию.</summary>
    Missing,

    /// <summary>Файл повреждён или в несовместимом формате: он отложен рядом, настройки сброшены к умолчанию.</summary>
    IncompatibleFormat,

    /// <summary>Файл записан более новой версией программы: прочитаны известные поля, запись в него запрещена.</summary>
    TooNew,

    /// <summary>Файл не читается (занят, нет доступа): настройки по умолчанию.</summary>
    Unreadable,
}
