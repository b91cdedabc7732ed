namespace torraVik.Core.Maintenance;

/// <param name="Kind">Для чего место предназначено.</param>
/// <param name="Path">Полный путь каталога.</param>
/// <param name="Erase">True, когда каталог принадлежит приложению и стирается.</param>
/// <param name="SkipReason">Почему каталог не стирается; попадает в отчёт, чтобы
/// пользователь видел, что именно не было сделано.</param>
public sealed record UserDataLocation(UserDataKind Kind, string Path, bool Erase, string? SkipReason = null);
