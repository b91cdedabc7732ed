namespace torraVik.Windows.Playback;

/// <summary>Вид события часов вывода.</summary>
internal enum ClockEventKind
{
    None,

    /// <summary>Позиция устройства сбросилась к началу (перезапуск потока): компенсировано поправкой.</summary>
    StepBack,

    /// <summary>Позиция ушла назад без сброса: считается сменой устройства.</summary>
    StepBackHeld,

    /// <summary>Опорное отставание замерено.</summary>
    BaselineSet,

    /// <summary>Отставание сверх опоры добавлено к поправке.</summary>
    LagCorrected,

    /// <summary>Избыток отставания слишком велик: считается ошибкой замера.</summary>
    LagIgnored,
}
