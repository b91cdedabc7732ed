namespace torraVik.Windows.Audio;

/// <summary>Исход остановки потока захвата.</summary>
internal enum RecorderStop
{
    /// <summary>Поток захвата не запускался.</summary>
    NoThread,

    /// <summary>Поток захвата вышел.</summary>
    Stopped,

    /// <summary>Поток захвата не вышел за время остановки.</summary>
    NotExited,
}
