namespace torraVik.Core.Audio.Capture;

/// <summary>Вид сбоя открытия или работы захвата.</summary>
public enum CaptureFailureKind
{
    /// <summary>Иной сбой.</summary>
    Other,

    /// <summary>Операция отменена.</summary>
    Cancelled,

    /// <summary>Устройство исчезло или недействительно.</summary>
    NoDevice,

    /// <summary>Устройство занято (монопольный режим другого приложения).</summary>
    DeviceInUse,

    /// <summary>Доступ к устройству запрещён (настройки конфиденциальности).</summary>
    AccessDenied,

    /// <summary>Устройство не приняло запрошенный формат.</summary>
    FormatRejected,

    /// <summary>Опорное устройство вывода для эхоподавления недоступно.</summary>
    ReferenceUnavailable,

    /// <summary>Устройство или драйвер не поддерживают эхоподавление.</summary>
    AecRejected,
}
