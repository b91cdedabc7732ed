namespace torraVik.Core.Maintenance;

/// <summary>Вид пользовательских данных.</summary>
public enum UserDataKind
{
    Store,
    Models,
    AppData,
}
