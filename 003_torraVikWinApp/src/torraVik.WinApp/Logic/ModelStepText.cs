using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>Тексты шага моделей мастера.</summary>
public static class ModelStepText
{
    /// <summary>Размер загрузки в мегабайтах, округлённый вверх: «312 МБ».</summary>
    public static string SizeText(long bytes, CultureInfo culture)
    {
        var megabytes = (long)Math.Ceiling(Math.Max(bytes, 0) / (1024d * 1024d));
        return UiText.Format("FirstRun_Model_SizeMb", culture, megabytes);
    }
}
