using System;

namespace torraVik.Core.Update;

/// <summary>Место под скачанный файл: размер плюс 5% запаса.</summary>
public static class UpdateSpace
{
    public const double DownloadMargin = 0.05;

    /// <summary>
    /// <paramref name="installedSize"/> — размер установки; он прибавляется
    /// к месту под оставшуюся часть скачивания. Отрицательные значения
    /// считаются нулём, при переполнении возвращается <see cref="long.MaxValue"/>.
    /// </summary>
    public static long Required(long size, long downloaded, long installedSize)
    {
        var left = Math.Max(0L, size - Math.Max(0L, downloaded));
        var margin = left / 20 + (left % 20 != 0 ? 1 : 0);
        var download = left > long.MaxValue - margin ? long.MaxValue : left + margin;
        var installed = Math.Max(0L, installedSize);
        return download <= long.MaxValue - installed ? download + installed
                                                     : long.MaxValue;
    }
}
