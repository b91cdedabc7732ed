namespace torraVik.WinApp.Services;

/// <summary>
/// Сведения об установке приложения: вид установки, культура MSI и папка установки.
/// </summary>
public sealed record InstallInfo(AppInstallKind Kind, string MsiCulture, string InstallFolder);
