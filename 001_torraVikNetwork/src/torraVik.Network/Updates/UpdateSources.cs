using System.Globalization;
using System.Linq;
using torraVik.Core.Update;

namespace torraVik.Network.Updates;

// Два независимых источника манифеста. Оба
// одинаково отдают манифест — обновляет любой из двух; GitHub —
// «запасной путь», а не основной. Неверный или не заданный GitHub-репозиторий не роняет
// обновление: источник GitHub просто отсутствует, остаётся сайт.
public static class UpdateSources {
	// Собственный сайт — первый приоритет.
	public static readonly Uri SiteUpdatesBase = new("https://updates.torravik.example/");
	public const string ManifestFileName = "torravik-update.json";
	public const string SiteHost = "updates.torravik.example";
	public const string GitHubHost = "github.com";
	public static readonly Uri DownloadPage = new("https://torravik.example/download");
	// Хосты источников для показа: хост сайта и, при верном репозитории, GitHub.
	public static IReadOnlyList<string> DisplayHosts { get; } = HostsOf(GitHubRepository);

	// GitHub — «запасной путь»: репозиторий в формате «owner/repo»; не задан —
	// источник GitHub отсутствует.
	public static string GitHubRepository => null!;

	internal static IReadOnlyList<UpdateSource> Build(string gitHubRepository) {
		// The site is added first, so list order carries its priority.
		List<UpdateSource> sources = [
			new("site", new Uri(SiteUpdatesBase, ManifestFileName), SiteUpdatesBase, VersionedFiles: false),
		];
		if (IsValidRepository(gitHubRepository)) {
			Uri release = new($"https://{GitHubHost}/{gitHubRepository}/releases/");
			sources.Add(new("github", new Uri(release, "latest/download/" + ManifestFileName),
				new Uri(release, "download/"), VersionedFiles: true));
		}

		return sources;
	}

	// Хосты, на которые ссылается сборка: SiteHost всегда, хост GitHub с репозиторием —
	// только при верном репозитории.
	internal static IReadOnlyList<string> HostsOf(string gitHubRepository) => IsValidRepository(gitHubRepository)
		? [SiteHost, $"{GitHubHost}/{gitHubRepository}"]
		: [SiteHost];

	/// <summary>
	/// Field initializers run in textual order, so this must stay after SiteUpdatesBase, which
	/// Build reads.
	/// </summary>
	public static IReadOnlyList<UpdateSource> Product { get; } = Build(GitHubRepository);

	// Проверка источников выпуска: набор problems пуст — выпуск собирать можно.
	public static IReadOnlyList<string> ReleaseProblems(IReadOnlyList<KeyValuePair<string, string>> productKeys) =>
		ReleaseProblems(productKeys, GitHubRepository);

	// Тот же перечень при заданном репозитории: неверный или не заданный репозиторий —
	// отдельная проблема, источник GitHub в проверку не входит.
	internal static IReadOnlyList<string> ReleaseProblems(
		IReadOnlyList<KeyValuePair<string, string>> productKeys, string gitHubRepository) {
		ArgumentNullException.ThrowIfNull(productKeys);
		List<string> problems = [];
		// Only the count is checked, not the keys themselves.
		if (productKeys.Count < 2) {
			problems.Add(string.Create(CultureInfo.InvariantCulture,
				$"нет двух ключей издателя в UpdateKeys.Product (сейчас {productKeys.Count})"));
		}

		if (!IsValidRepository(gitHubRepository)) {
			problems.Add("нет репозитория GitHub Releases в UpdateSources.GitHubRepository (C-25)");
		}

		// The sample version and name must pass the manifest file-name rules, or FileUri throws
		// out of this check.
		ProductVersion sample = new(0, 2, 0);
		foreach (UpdateSource source in Build(gitHubRepository)) {
			// Сайт — SiteHost; GitHub — всегда github.com.
			string host = source.Name == "github" ? GitHubHost : SiteHost;
			foreach (Uri uri in new[] { source.ManifestUri, source.FilesBase, source.FileUri(sample, "torraVik-0.2.0-win-x64-ru-RU.msi") }) {
				// Схема только https, равенство хоста — ORDINAL.
				if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, host, StringComparison.Ordinal)) {
					problems.Add($"источник {source.Name}: адрес не https или хост не из политики ({uri.Scheme}://{uri.Host})");
				}
			}
		}

		return problems;
	}

	// Строгий формат репозитория: ТОЛЬКО «owner/repo»; null, пусто, лишние компоненты,
	// недопустимые символы — отказ.
	// Сегмент: нельзя пустой, длиннее 100 символов или состоящий из одних точек
	// (Uri их поглощает: https://github.com/owner/./releases/ → /owner/releases/).
	private static bool IsValidRepository(string? repository) {
		if (repository is null) {
			return false;
		}

		string[] parts = repository.Split('/');
		// "owner/repo/" splits into three parts and "owner" into one, so both are rejected.
		return parts.Length == 2 && parts.All(part => part.Length is >= 1 and <= 100
			&& part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
			&& !part.All(c => c == '.'));
	}
}
