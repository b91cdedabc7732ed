using torraVik.Core.Update;

namespace torraVik.Network.Updates;

// Источник проверки обновлений — адрес манифеста и база файлов.
// Манифест и MSI идут по одному источнику. У источника с версионированными файлами они живут
// под v<версия>/, иначе — прямо в базе файлов. FileUri принимает только имена, допустимые манифестом.
public sealed record UpdateSource(string Name, Uri ManifestUri, Uri FilesBase, bool VersionedFiles) {
	public Uri FileUri(ProductVersion version, string fileName) {
		// Checked before resolving, because the name is resolved as a relative path against
		// FilesBase.
		if (!UpdateJson.IsValidFileName(fileName)) {
			throw new ArgumentException("Имя файла выпуска не по правилам манифеста.", nameof(fileName));
		}

		// For a versioned source, file a.msi resolves to FilesBase/v<version>/a.msi.
		return new Uri(FilesBase, VersionedFiles ? $"v{version}/{fileName}" : fileName);
	}
}
