namespace torraVik.Core.Storage;

/// <summary>Почему текст правки не принят.</summary>
public enum EditTextProblem
{
    None,
    Empty,
    TooLong,
}
