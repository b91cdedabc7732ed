namespace torraVik.WinApp.Services;

/// <summary>Итог попытки открыть внешнюю страницу: без сырых исключений и путей.</summary>
public sealed record ExternalPageOpenResult(
    bool Opened,      // Страница открыта
    string? ErrorType) // Имя типа исключения при неудаче; null при успехе
{
    /// <summary>Успешное открытие страницы.</summary>
    public static ExternalPageOpenResult Success { get; } = new(Opened: true, ErrorType: null);

    /// <summary>Неудача без текста исключения.</summary>
    public static ExternalPageOpenResult Failed(string errorType) => new(Opened: false, ErrorType: errorType);
}
