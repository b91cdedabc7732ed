namespace torraVik.WinApp.Logic;

/// <summary>Один микрофон или устройство вывода для списка в настройках.</summary>
/// <remarks>
/// <paramref name="Selector"/> — выбор устройства, который получает конвейер записи.
/// </remarks>
public sealed record DeviceOption(string Selector, string Title, bool Connected);
