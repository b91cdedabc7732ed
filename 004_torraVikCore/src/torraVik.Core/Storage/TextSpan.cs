namespace torraVik.Core.Storage;

/// <summary> Участок текста: начало и длина. </summary>
public readonly record struct TextSpan(int Start, int Length);
