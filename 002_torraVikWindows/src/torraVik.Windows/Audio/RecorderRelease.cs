namespace torraVik.Windows.Audio;

/// <summary>Исход остановки и освобождения рекордера.</summary>
internal enum RecorderRelease
{
    /// <summary>Рекордер остановлен и освобождён.</summary>
    Released,

    /// <summary>Поток захвата не вышел, остановку продолжает фоновый сторож.</summary>
    GuardRunning,

    /// <summary>Поток вышел, но рекордер не освободился в срок.</summary>
    DisposeTimedOut,
}
