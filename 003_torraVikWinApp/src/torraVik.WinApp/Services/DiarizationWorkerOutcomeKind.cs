namespace torraVik.WinApp.Services;

/// <summary>Чем кончился рабочий процесс разметки.</summary>
public enum DiarizationWorkerOutcomeKind
{
    /// <summary>Процесс прислал итог разметки.</summary>
    Completed,

    /// <summary>Прервано по отмене.</summary>
    Interrupted,

    /// <summary>Процесс принудительно завершён.</summary>
    Killed,

    /// <summary>Процесс упал, не прислав итога.</summary>
    Crashed,

    /// <summary>Процесс не запустился.</summary>
    StartFailed,

    /// <summary>Процесс сообщил об ошибке.</summary>
    Failed,
}
