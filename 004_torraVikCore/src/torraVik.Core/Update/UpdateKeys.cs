namespace torraVik.Core.Update;

/// <summary>
/// Подписанный набор открытых ключей издателя: идентификатор ключа → SubjectPublicKeyInfo P-256 (base64).
/// </summary>
/// <remarks>
/// Ключей издателя в этой сборке нет: набор пуст, и манифест, подписанный неизвестным ключом, не
/// принимается. Тестовый ключ разработки добавляется через <see cref="UpdateTrustedKeys.With"/>.
/// </remarks>
public static class UpdateKeys
{
    /// <summary>Ключи продукта.</summary>
    public static IReadOnlyList<KeyValuePair<string, string?>> Product { get; } = [];
}
