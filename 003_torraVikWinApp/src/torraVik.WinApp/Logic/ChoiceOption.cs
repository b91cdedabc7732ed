namespace torraVik.WinApp.Logic;

/// <summary>Строка списка выбора с подписью.</summary>
public sealed record ChoiceOption<T>(T Value, string Title);
