/*
 * Pairs each catalogued model with its download mirrors in a fixed manifest, listing the mirrors
 * in order of preference. For finds a model's entry by Id. OfflineLinks calls For on each
 * requested model and picks a single-file or archive address hosted on github.com for manual
 * download. FileUrl turns a mirror and one manifest file into a concrete address.
 * PlaceholderAddresses scans every mirror address for the placeholder publisher marker.
 */
using torraVik.Core.Models;

namespace torraVik.Network.Models;

/// <summary>Зеркало модели.</summary>
/// <param name="Name">Краткое имя зеркала, например github.</param>
/// <param name="Kind">Архив, отдельный файл или набор файлов.</param>
/// <param name="Url">Адрес архива, файла или каталога HuggingFace/resolve/&lt;sha&gt;/.</param>
/// <param name="ArchiveRoot">Префикс корневого архива, если он отличается от идентификатора.</param>
/// <param name="ArchiveBytes">Известный размер архива.</param>
public sealed record ModelMirror(
	string Name,
	ModelMirrorKind Kind,
	Uri Url,
	string? ArchiveRoot = null,
	long? ArchiveBytes = null);

/// <summary>Все зеркала одной модели.</summary>
/// <param name="Model">Профиль точности и проверенный манифест файлов.</param>
/// <param name="Mirrors">Зеркала в порядке предпочтения.</param>
public sealed record ModelSource(ModelSpec Model, IReadOnlyList<ModelMirror> Mirrors);

/// <summary>Проверенные источники загрузки для встроенных файлов модели.</summary>
public static class ModelDownloadSources
{
    private const string HuggingFace = "huggingface";
    private const string GitHub = "github";
    /// <summary>
    /// Matched as a case-insensitive substring of the URL path only, so a marker that appears only
    /// in the host or the query is not reported.
    /// </summary>
    public const string PlaceholderPublisher = "torravik-placeholder";
    /// <summary>
    /// Mirror order inside each entry is the preference order, and OfflineLinks depends on it.
    /// Archive mirrors also carry their root prefix and expected byte size.
    /// </summary>
    private static readonly IReadOnlyList<ModelSource> Manifest =
    [
        new(ModelCatalog.GigaAmV3E2eRnnt,
        [
            new ModelMirror(HuggingFace,
                ModelMirrorKind.Files,
                new Uri("https://huggingface.co/csukuangfj/sherpa-onnx-nemo-transducer-punct-giga-am-v3-russian-2025-12-16/resolve/a6039be7cee829a9044a69ac0ebaf1c191217c97/")),
            new ModelMirror(GitHub,
                ModelMirrorKind.TarBz2,
                ModelCatalog.GigaAmV3E2eRnnt.DownloadUrl!,
                "sherpa-onnx-nemo-transducer-punct-giga-am-v3-russian-2025-12-16/",
                170_197_019L),
        ]),
        new(ModelCatalog.SileroVadV4,
        [
            new ModelMirror(GitHub, ModelMirrorKind.File, ModelCatalog.SileroVadV4.DownloadUrl!),
        ]),
        new(ModelCatalog.PyannoteSegmentation30,
        [
            new ModelMirror(HuggingFace,
                ModelMirrorKind.File,
                new Uri("https://huggingface.co/csukuangfj/sherpa-onnx-pyannote-segmentation-3-0/resolve/9403a6902bb58e3d5ae8c7e77c3422de279db2e0/model.onnx")),
            new ModelMirror(GitHub,
                ModelMirrorKind.TarBz2,
                ModelCatalog.PyannoteSegmentation30.DownloadUrl!,
                "sherpa-onnx-pyannote-segmentation-3-0/",
                6_958_444L),
        ]),
        new(ModelCatalog.CamPlusPlusZhEnAdvanced,
        [
            new ModelMirror(HuggingFace,
                ModelMirrorKind.File,
                new Uri("https://huggingface.co/csukuangfj/speaker-embedding-models/resolve/0743f301363dec56491a490f6d6cbc9d67f9a3bf/3dspeaker_speech_campplus_sv_zh_en_16k-common_advanced.onnx")),
            new ModelMirror(GitHub, ModelMirrorKind.File, ModelCatalog.CamPlusPlusZhEnAdvanced.DownloadUrl!),
        ]),
        new(ModelCatalog.MossFormer2Ss16k,
        [
            new ModelMirror(HuggingFace,
                ModelMirrorKind.File,
                new Uri("https://huggingface.co/torraVik/mossformer2-ss-16k-onnx/resolve/291614c7539242b840e9662f18f8b2d551255461/mossformer2_ss_16k.onnx")),
            new ModelMirror(GitHub, ModelMirrorKind.File, ModelCatalog.MossFormer2Ss16k.DownloadUrl!),
        ]),
    ];

    /// <summary>Возвращает адреса, которые ещё содержат заглушку издателя.</summary>
    public static IReadOnlyList<Uri> PlaceholderAddresses()
        => Manifest.SelectMany(static source => source.Mirrors)
            .Select(static mirror => mirror.Url)
            .Where(static url => url.AbsolutePath.Contains(PlaceholderPublisher, StringComparison.OrdinalIgnoreCase))
            .ToArray();

    /// <summary>Источники всех проверенных файлов.</summary>
    public static IReadOnlyList<ModelSource> All => Manifest;

    /// <summary>Находит источники для модели.</summary>
    /// <param name="model">Нужный профиль точности.</param>
    /// <returns>Источники и зеркала загрузки.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="model"/> равен null.</exception>
    /// <exception cref="KeyNotFoundException">Модели нет в манифесте.</exception>
    public static ModelSource For(ModelSpec model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Matches on Id rather than record equality, so a separate ModelSpec instance with the
        // same Id still finds its entry. If Ids were duplicated, only the first entry would ever
        // be returned.
        return Manifest.FirstOrDefault(source => source.Model.Id == model.Id)
            ?? throw new KeyNotFoundException($"Для модели '{model.Id}' нет источников загрузки.");
    }

    /// <summary>Собирает ссылки для ручного скачивания с GitHub.</summary>
    public static IReadOnlyList<Uri> OfflineLinks(IReadOnlyList<ModelSpec> models)
    {
        ArgumentNullException.ThrowIfNull(models);
        var links = new List<Uri>();
        // For throws on any model missing from the manifest, so one unknown model aborts the whole
        // call.
        foreach (var model in models)
        {
            // Skips Files mirrors because a directory base is not one downloadable address. It
            // takes the first eligible mirror in preference order, and a model without one
            // contributes no link.
            var mirror = For(model).Mirrors.FirstOrDefault(static mirror =>
                mirror.Kind != ModelMirrorKind.Files &&
                string.Equals(mirror.Url.Host, "github.com", StringComparison.OrdinalIgnoreCase));
            // Uri equality removes links shared by several models and keeps first-seen order, so
            // the result can be shorter than the input.
            if (mirror is not null && !links.Contains(mirror.Url))
                links.Add(mirror.Url);
        }

        return links;
    }

    /// <summary>
    /// A Files base must end in a slash. With a base of ".../resolve/&lt;sha&gt;/" and the relative
    /// path "x", the result is ".../resolve/&lt;sha&gt;/x"; without the slash, "x" would replace
    /// the last segment. For File mirrors the file argument is ignored. Any other kind, such as
    /// TarBz2, throws, so callers must take those files from the extracted archive instead.
    /// </summary>
    internal static Uri FileUrl(ModelMirror mirror, ModelFileSpec file) => mirror.Kind switch
    {
        ModelMirrorKind.Files => new Uri(mirror.Url, file.RelativePath),
        ModelMirrorKind.File => mirror.Url,
        _ => throw new InvalidOperationException("У зеркала-архива нет адресов отдельных файлов."),
    };
}
