namespace torraVik.Core.Overlaps;

/// <summary>Звук реплик для обработки наложений: сохранённый звук созвона или рабочий файл диаризации.</summary>
public interface IOverlapAudio : IDisposable
{
    /// <summary>
    /// Отсчёты 16 кГц отрезка [<paramref name="startMs"/>, <paramref name="endMs"/>) реплики
    /// <paramref name="sequence"/>; непрочитанное остаётся тишиной.
    /// </summary>
    float[] Read(long sequence, long startMs, long endMs);
}
