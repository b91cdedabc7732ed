using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Условие SQL выборки сессий по имени собеседника: сессия попадает,
/// когда роль спикера подписана одним из заданных имён и у этого
/// спикера есть хотя бы одна реплика.
/// </summary>
internal static class SpeakerNameFilter
{
	public const int MaxNames = 32;

	/// <exception cref="ArgumentException">
	/// Список пуст (фильтр без имён не задаётся) или имя пусто либо
	/// длиннее 100 символов.
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// Имён больше <see cref="MaxNames"/>.
	/// </exception>
	public static void Validate(
		IReadOnlyList<string>? names, string parameterName)
	{
		if (names is null) return;
		if (names.Count == 0)
			throw new ArgumentException(
				"Список имён собеседников пуст: фильтр без значений не задаётся.",
				parameterName);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(
			names.Count, MaxNames, parameterName);
		foreach (var name in names)
			if (string.IsNullOrEmpty(name) || name.Length > 100)
				throw new ArgumentException(
					"Имя собеседника в фильтре пусто или длиннее предела.",
					parameterName);
	}

	/// <summary>
	/// Условие SQL выборки по роли спикера; имена — через параметры
	/// <c>$sn0</c>..<c>$snN</c>, привязка в <see cref="Bind"/>.
	/// <paramref name="sessionIdColumn"/> — ссылка на сессию снаружи,
	/// берётся уже квалифицированной.
	/// </summary>
	public static string Condition(
		IReadOnlyList<string>? names, string sessionIdColumn)
	{
		if (names is null) return "";
		var paramList = string.Join(
			", ", names.Select((_, index) => "$sn" + index));
		return sessionIdColumn
			+ " IN (SELECT fs.session_id FROM speakers fs"
			+ " WHERE fs.role != 0 AND fs.display_name IN ("
			+ paramList
			+ ") AND EXISTS (SELECT 1 FROM utterances u2"
			+ " WHERE u2.speaker_id = fs.id))";
	}

	public static void Bind(
		SqliteCommand command, IReadOnlyList<string>? names)
	{
		if (names is null) return;
		for (var i = 0; i < names.Count; i++)
			command.Parameters.AddWithValue("$sn" + i, names[i]);
	}
}
