namespace torraVik.Core.Speech;

/// <summary>Результат распознавания фрагмента: распознанный текст; пустой означает, что текста нет.</summary>
public sealed record RecognitionResult(string Text);
