namespace torraVik.WinApp.Logic;

/// <summary>Пункт фильтра «Участник»: подпись и все написания имени для выборки;
/// <see cref="Variants"/> null — «Все участники», без фильтра.</summary>
public sealed record ParticipantOption(string Title, IReadOnlyList<string>? Variants);
