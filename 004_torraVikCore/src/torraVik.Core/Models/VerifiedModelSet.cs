namespace torraVik.Core.Models;

/// <summary>
/// Корень моделей, целостность каждого файла которого подтверждена хешированием.
/// Это единственный способ получить полные пути файлов модели: неподтверждённые
/// пути наружу модуля не выходят.
/// </summary>
public sealed class VerifiedModelSet
{
    private readonly Dictionary<string, VerifiedModel> _models;

    internal VerifiedModelSet(string modelsRoot, IEnumerable<ModelCheckResult> okResults)
    {
        ModelsRoot = modelsRoot;
        _models = new Dictionary<string, VerifiedModel>();
        foreach (var result in okResults)
        {
            var files = result.Spec.Files.ToDictionary(
                f => f.RelativePath,
                f => Path.GetFullPath(Path.Combine(result.FullDirectory, ToNativeSeparators(f.RelativePath))),
                StringComparer.Ordinal);
            _models[result.Spec.Id] = new VerifiedModel(result.Spec, files);
        }
    }

    /// <summary>Абсолютный путь, по которому читались модели.</summary>
    public string ModelsRoot { get; }

    /// <summary>
    /// Полный путь подтверждённого файла модели.
    /// </summary>
    /// <param name="relativePath">Путь файла внутри модели с разделителем '/'
    /// (например, <c>"conf/model.conf"</c>).</param>
    /// <exception cref="KeyNotFoundException"><paramref name="model"/> не проходила
    /// проверку или <paramref name="relativePath"/> не входит в неё.</exception>
    public string GetFilePath(ModelSpec model, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(relativePath);
        if (!_models.TryGetValue(model.Id, out var verified))
        {
            throw new KeyNotFoundException($"Модель '{model.Id}' не проходила проверку.");
        }
        if (!verified.Files.TryGetValue(relativePath, out var fullPath))
        {
            throw new KeyNotFoundException($"Файл '{relativePath}' не входит в проверенную модель '{model.Id}'.");
        }
        return fullPath;
    }

    /// <summary>
    /// Спецификация, по которой проверялась модель <paramref name="model"/> (тот же идентификатор):
    /// по ней же файлы перепроверяются перед загрузкой.
    /// </summary>
    /// <exception cref="KeyNotFoundException"><paramref name="model"/> не проходила проверку.</exception>
    internal ModelSpec VerifiedSpec(ModelSpec model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return _models.TryGetValue(model.Id, out var verified)
            ? verified.Spec
            : throw new KeyNotFoundException($"Модель '{model.Id}' не проходила проверку.");
    }

    /// <summary>
    /// Перевод пути из внутренней записи с <c>'/'</c> в запись с системным разделителем.
    /// </summary>
    internal static string ToNativeSeparators(string relativePath)
    {
        return relativePath.Replace('/', Path.DirectorySeparatorChar);
    }

    private sealed record VerifiedModel(ModelSpec Spec, Dictionary<string, string> Files);
}
