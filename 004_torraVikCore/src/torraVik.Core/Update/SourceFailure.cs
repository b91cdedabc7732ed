namespace torraVik.Core.Update;

/// <summary>
/// Чем обернулась проблема одного источника при поиске лучшего среди проверенных: сетевым сбоем,
/// ошибкой доставки (статус HTTP) либо манифестом с названным отказом.
/// </summary>
public enum SourceFailureKind
{
    /// <summary>Сетевой сбой.</summary>
    Network = 1,

    /// <summary>Доставка отвергнута — например, по статусу HTTP.</summary>
    Delivery = 2,

    /// <summary>Манифест получен, но отвергнут — с названным <see cref="ManifestRejection"/>.</summary>
    InvalidManifest = 3,
}

/// <summary>
/// Исход проверки одного сайта для состава чужих источников (update-protocol.md §10.4): проблема
/// каждого из нескольких источников становится своей записью, ни одна не маскируется другой.
/// </summary>
public sealed record SourceFailure(
    string Source,
    SourceFailureKind Kind,
    int? HttpStatus,
    ManifestRejection? Rejection);
