namespace torraVik.Windows.Audio;

/// <summary>Вид селектора устройства.</summary>
public enum DeviceSelectorKind
{
    /// <summary>Устройство связи по умолчанию (роль Communications).</summary>
    DefaultCommunications,

    /// <summary>Устройство по умолчанию (роль Console).</summary>
    DefaultConsole,

    /// <summary>По идентификатору конечной точки.</summary>
    ById,

    /// <summary>По подстроке имени.</summary>
    ByName,
}
