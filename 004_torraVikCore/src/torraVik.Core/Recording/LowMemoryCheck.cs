using System.Globalization;
using torraVik.Core.Transcription;

namespace torraVik.Core.Recording;

/// <summary>
/// Предупреждение о нехватке памяти в системе: порог <see cref="ThresholdBytes"/>
/// (4 ГиБ) и текст предупреждения; объём доступной памяти передаёт вызывающий код.
/// </summary>
public static class LowMemoryCheck
{
    /// <summary>Порог объявления (байтов в системе): 4 ГиБ. Ниже — объявление.</summary>
    public const long ThresholdBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>Объявление о нехватке памяти в системе (<c>null</c> — памяти достаточно или объём не определён).</summary>
    public static PipelineWarning? Evaluate(long totalAvailableBytes)
    {
        if (totalAvailableBytes <= 0 || totalAvailableBytes >= ThresholdBytes)
            return null;

        var message = string.Create(CultureInfo.InvariantCulture,
            $"Доступно {totalAvailableBytes / 1_073_741_824.0:F1} ГиБ памяти, рекомендуется не менее 4 ГиБ: возможны сбои при нехватке.");
        return new PipelineWarning(
            TimeSpan.Zero, PipelineWarningCode.LowTotalMemory, Channel: null, message);
    }
}
