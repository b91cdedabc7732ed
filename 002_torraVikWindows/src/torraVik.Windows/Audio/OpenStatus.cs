namespace torraVik.Windows.Audio;

/// <summary>Исход открытия захвата.</summary>
internal enum OpenStatus
{
    /// <summary>Захват идёт.</summary>
    Capturing,

    /// <summary>Устройство не найдено.</summary>
    NoDevice,

    /// <summary>Устройство занято.</summary>
    DeviceBusy,

    /// <summary>Доступ запрещён.</summary>
    AccessDenied,

    /// <summary>Формат устройства не поддерживается: повтор не поможет.</summary>
    Unsupported,

    /// <summary>Рекордер неудачной попытки не освобождён.</summary>
    NotReleased,

    /// <summary>На устройстве или канале висят потоки предыдущих попыток, сторож ещё работает.</summary>
    Blocked,

    /// <summary>Сторож отказался от зависших потоков.</summary>
    GaveUp,

    /// <summary>Иной сбой.</summary>
    Failed,
}
