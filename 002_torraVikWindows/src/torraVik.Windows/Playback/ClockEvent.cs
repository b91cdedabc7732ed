namespace torraVik.Windows.Playback;

/// <summary>Событие часов вывода: вид, величина в кадрах, текущее отставание и опора.</summary>
internal readonly record struct ClockEvent(ClockEventKind Kind, long Frames, long BacklogFrames, long BaselineFrames);
