namespace torraVik.Core.Update;

/// <summary>Чем закончилась проверка одного источника обновлений.</summary>
public enum SourceFailureKind
{
    /// <summary>Манифест получен, но отвергнут — с названным <see cref="ManifestRejection"/>.</summary>
    Corrupted,

    /// <summary>Имя сервера не разрешилось.</summary>
    DnsFailure,

    /// <summary>Сервер недоступен: соединение не установлено.</summary>
    Unreachable,

    /// <summary>Сервер ответил ошибкой HTTP.</summary>
    HttpError,

    /// <summary>Прокси требует входа (HTTP 407).</summary>
    ProxyAuth,

    /// <summary>Истекло время ожидания.</summary>
    Timeout,

    /// <summary>Сбой защищённого соединения.</summary>
    Tls,

    /// <summary>Ответ больше допустимого размера.</summary>
    TooLarge,
}

/// <summary>
/// Исход проверки одного сайта для состава чужих источников: проблема
/// каждого из нескольких источников становится своей записью, ни одна не маскируется другой.
/// </summary>
public sealed record SourceFailure(
    string Source,
    SourceFailureKind Kind,
    int? HttpStatus,
    ManifestRejection? Rejection);
