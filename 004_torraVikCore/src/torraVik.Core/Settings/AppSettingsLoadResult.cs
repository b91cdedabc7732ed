namespace torraVik.Core.Settings;

/// <summary>
/// Итог чтения настроек.
/// </summary>
/// <param name="Settings">Действующие настройки: прочитанные или по умолчанию.</param>
/// <param name="Status">Чем закончилось чтение.</param>
/// <param name="Problem">Причина сброса, версия более нового файла или тип исключения; <c>null</c> — проблемы не было.</param>
public sealed record AppSettingsLoadResult(AppSettings Settings, AppSettingsLoadStatus Status, string? Problem);
