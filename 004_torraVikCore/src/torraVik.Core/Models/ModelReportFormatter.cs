using System.Text;

namespace torraVik.Core.Models;

/// <summary>Текст итога проверки моделей для консоли.</summary>
internal static class ModelReportFormatter
{
    private static readonly string[] ArchiveExtensions = [".tar.bz2", ".tar.gz", ".tgz", ".zip"];

    /// <summary>
    /// Готовый каталог пишется одной строкой по модели, без перечислений.
    /// </summary>
    public static string Format(ModelVerificationReport report)
    {
        StringBuilder text = new();

        if (report.IsOk)
        {
            text.Append("Модели готовы. Корень: ").Append(report.ModelsRoot).AppendLine(".");

            foreach (ModelCheckResult result in report.Results)
                text.Append(result.Spec.DisplayName).AppendLine(" — готова.");

            return text.ToString().TrimEnd();
        }

        text.Append("Модели не готовы. Корень: ").Append(report.ModelsRoot).AppendLine(".");

        if (report.Results.Any(static r => r.Status == ModelCheckStatus.RootNotFound))
            text.Append("Каталог моделей не существует: ").AppendLine(report.ModelsRoot);

        foreach (ModelCheckResult result in report.Results)
            if (result.Status == ModelCheckStatus.Ok)
                text.Append(result.Spec.DisplayName).AppendLine(" — готова.");
            else
                AppendProblemModel(text, result);

        text.Append("Другой каталог моделей: опция --models или переменная ")
            .Append("TORRAVIK_MODELS_DIR")
            .Append('.');

        return text.ToString();
    }

    private static void AppendProblemModel(StringBuilder text, ModelCheckResult result)
    {
        text.Append(result.Spec.DisplayName).Append(" — ").Append(StatusTitle(result.Status)).AppendLine(":");

        if (result.Problems.Count == 0)
            text.Append("  ожидается ").AppendLine(result.FullDirectory);

        foreach (ModelFileProblem problem in result.Problems)
            text.Append("  ").AppendLine(DescribeProblem(problem));

        if (result.Status == ModelCheckStatus.Corrupted)
            text.Append("  Удалите каталог модели ").Append(result.FullDirectory).AppendLine(" и распакуйте архив заново.");

        if (result.Status == ModelCheckStatus.Unreadable)
            text.AppendLine("  Проверьте права доступа к файлам и не блокирует ли их антивирус.");

        text.Append("  Скачайте ").Append(result.Spec.DownloadUrl).Append(' ').AppendLine(Destination(result));
    }

    private static string StatusTitle(ModelCheckStatus status) => status switch
    {
        ModelCheckStatus.Corrupted => "ПОВРЕЖДЕНА",
        ModelCheckStatus.Unreadable => "НЕТ ДОСТУПА",
        _ => "НЕ НАЙДЕНА"
    };

    private static string DescribeProblem(ModelFileProblem problem)
    {
        return problem.Kind == ModelFileProblemKind.NotFound
            ? "нет " + problem.FullPath
            : string.IsNullOrEmpty(problem.Message) ? $"{problem.FullPath}: {problem.Kind}" : problem.FullPath + ": " + problem.Message;
    }

    private static string Destination(ModelCheckResult result)
    {
        string path = result.Spec.DownloadUrl.AbsolutePath;
        bool isArchive = ArchiveExtensions.Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase));

        if (!isArchive)
            return "и сохраните в " + result.FullDirectory;

        string parent = Path.GetDirectoryName(result.FullDirectory.TrimEnd(Path.DirectorySeparatorChar)) ?? result.FullDirectory;
        return "и распакуйте в " + parent + Path.DirectorySeparatorChar;
    }
}
