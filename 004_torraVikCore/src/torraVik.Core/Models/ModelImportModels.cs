namespace torraVik.Core.Models;

/// <summary>Что получилось из архива.</summary>
public sealed record ModelImportedFile(string ModelId, string RelativePath, long Bytes);

/// <summary>Что из архива отклонено и почему.</summary>
public sealed record ModelImportRejected(string SourceFileName, ModelImportRejection Reason);

/// <summary>Файл модели по спецификации, которого в каталоге нет.</summary>
public sealed record ModelFileRef(string ModelId, string RelativePath, long SizeBytes);

/// <summary>Итог импорта одного архива.</summary>
public sealed record ModelImportResult(
    IReadOnlyList<ModelImportedFile> Imported,
    IReadOnlyList<ModelImportRejected> Rejected,
    IReadOnlyList<ModelFileRef> StillMissing);

/// <summary>Сколько байт записано и сколько всего нужно.</summary>
public sealed record ModelImportProgress(long ProcessedBytes, long TotalBytes);
