namespace torraVik.Core.Storage;

/// <summary>Чем построен список спорных моментов; в колонке — diarization, scan.</summary>
public enum OverlapListSource
{
    Diarization,
    Scan,
}
