using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Период сессий по времени их начала: нижняя граница включительно,
/// верхняя — исключительно.
/// </summary>
internal static class StartedPeriod
{
	/// <exception cref="ArgumentOutOfRangeException">
	/// <paramref name="from"/> не раньше <paramref name="before"/>.
	/// </exception>
	public static void Validate(
		DateTimeOffset? from, DateTimeOffset? before, string parameterName)
	{
		// Equal bounds are rejected too, because the half-open range would match nothing.
		if (from is not null && before is not null && from >= before)
			throw new ArgumentOutOfRangeException(
				parameterName, $"{from:O} — {before:O}",
				"StartedFrom должен быть раньше StartedBefore.");
	}

	/// <summary>
	/// Условие периода для SQL выборки сессий по алиасу <c>s</c> с правой
	/// открытой границей.
	/// </summary>
	public static string Condition(
		DateTimeOffset? from, DateTimeOffset? before)
	{
		// Returns a bare predicate. The caller adds WHERE or AND, and an empty string means no
		// filter.
		if (from is null && before is null) return "";
		if (before is null) return "s.started_at_ms >= $from";
		if (from is null) return "s.started_at_ms < $before";
		return "s.started_at_ms >= $from AND s.started_at_ms < $before";
	}

	/// <summary>
	/// Must get the same from and before as Condition, so that each placeholder used has a bound
	/// value.
	/// </summary>
	public static void Bind(
		SqliteCommand command, DateTimeOffset? from,
		DateTimeOffset? before)
	{
		if (from is { } lowerBound)
			command.Parameters.AddWithValue(
				"$from", lowerBound.ToUnixTimeMilliseconds());
		if (before is { } upperBound)
			command.Parameters.AddWithValue(
				"$before", upperBound.ToUnixTimeMilliseconds());
	}
}
