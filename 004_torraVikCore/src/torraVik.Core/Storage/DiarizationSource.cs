namespace torraVik.Core.Storage;

/// <summary>Откуда взят звук разметки; в колонке — working, stored.</summary>
public enum DiarizationSource
{
    WorkingAudio,
    StoredAudio,
}
