namespace torraVik.Core.Diarization;

// Открытие записанной дорожки разметки для чтения.
public static class DiarizationReader
{
    /// <summary>
    /// Scan exceptions reach the caller unchanged, without being mapped to a DiarizationException.
    /// </summary>
    public static DiarizationAudioFile Open(string path) => DiarizationAudioFile.Scan(path);
}
