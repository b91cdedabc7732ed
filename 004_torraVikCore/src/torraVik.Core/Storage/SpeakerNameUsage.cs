namespace torraVik.Core.Storage;

/// <summary>
/// Использование одного имени собеседника в архиве: варианты его
/// написания и число сессий.
/// </summary>
public sealed record SpeakerNameUsage(
	string Name,
	IReadOnlyList<string> Variants,
	int Sessions);
