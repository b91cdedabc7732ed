namespace torraVik.Core.Models;

/// <summary>Файл модели: относительный путь, размер, сумма.</summary>
public sealed record ModelFileSpec(string RelativePath, long SizeBytes, string Sha256);
