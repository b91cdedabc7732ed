namespace torraVik.Core.Update;

/// <summary>
/// Итог установки, который надо показать при следующем запуске: без этого пользователь узнавал о неудаче
/// после закрытия окна и долгой установки.
/// </summary>
/// <param name="Kind">Какой итог установки показать.</param>
/// <param name="Version">Версия обновления этого итога.</param>
/// <param name="MsiExitCode">Код возврата установщика, если он известен.</param>
/// <param name="RunningVersion">Версия, уже работающая вместо цели: расходится с ней после отката.</param>
/// <param name="RetryAtClose">Запланировано автоматическое повторение, которое снимает этот итог.</param>
public sealed record UpdateNotice(
    UpdateNoticeKind Kind,
    ProductVersion Version,
    int? MsiExitCode,
    ProductVersion RunningVersion,
    bool RetryAtClose);
