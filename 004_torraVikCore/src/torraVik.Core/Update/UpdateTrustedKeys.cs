using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace torraVik.Core.Update;

/// <summary>
/// Доверенные открытые ключи подписи обновлений: идентификатор → SubjectPublicKeyInfo
/// P-256 (base64). Идентификатор — короткое имя из подписанного набора ключей
/// (<c>fix-2026</c>): манифест хранит ровно тот идентификатор, что был при подписи, и
/// проверка подписи использует его неизменным.
/// </summary>
public sealed partial class UpdateTrustedKeys
{
    private const string NistP256Oid = "1.2.840.10045.3.1.7";

    private readonly Dictionary<string, byte[]> _spkiByKeyId;

    private UpdateTrustedKeys(Dictionary<string, byte[]> spkiByKeyId) => _spkiByKeyId = spkiByKeyId;

    /// <summary>Ключи продукта — подписанный набор ключей из <see cref="UpdateKeys.Product"/>.</summary>
    public static UpdateTrustedKeys Product { get; } = Create(UpdateKeys.Product);

    /// <summary>Известные идентификаторы ключей — для диагностики совпадения и обхода ключей.</summary>
    public IReadOnlyCollection<string> KeyIds => _spkiByKeyId.Keys;

    /// <summary>Набор ключей «идентификатор → SubjectPublicKeyInfo (base64)» в строгом контроле:
    /// формат, длина, уникальность идентификаторов и условие P-256; нарушение —
    /// <see cref="ArgumentException"/>.</summary>
    public static UpdateTrustedKeys Create(IEnumerable<KeyValuePair<string, string?>> spkiBase64ByKeyId)
    {
        ArgumentNullException.ThrowIfNull(spkiBase64ByKeyId);
        // Key ids compare ordinally, byte for byte, with no culture or case folding.
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, spkiBase64) in spkiBase64ByKeyId)
        {
            Add(keys, keyId, spkiBase64);
        }
        return new UpdateTrustedKeys(keys);
    }

    /// <summary>Новый набор ключей с добавленным ключом (исходный набор не меняется).</summary>
    public UpdateTrustedKeys With(string keyId, string? spkiBase64)
    {
        // The dictionary is copied, so the original set never sees the new key; the key byte
        // arrays are shared between both sets.
        var keys = new Dictionary<string, byte[]>(_spkiByKeyId, StringComparer.Ordinal);
        Add(keys, keyId, spkiBase64);
        return new UpdateTrustedKeys(keys);
    }

    /// <summary>Идентификатор ключа из подписанного набора ключей.</summary>
    internal static bool IsValidKeyId(string keyId) => keyId is not null && KeyIdPattern().IsMatch(keyId);

    /// <summary>Проверка подписи ES256 (raw R||S) над данными ключом с данным идентификатором;
    /// неизвестный ключ или ошибка криптографии — false.</summary>
    internal bool Verify(string keyId, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // An unknown id gives false rather than an exception.
        if (!_spkiByKeyId.TryGetValue(keyId, out var spki))
        {
            return false;
        }
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key is imported again on every call. Only bytes that passed ParseSpki are ever
            // stored.
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // The signature must be fixed-width R||S, which is 64 bytes for P-256. A DER-encoded
            // signature does not verify.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Известен ли идентификатор ключа.</summary>
    internal bool Contains(string keyId) => _spkiByKeyId.ContainsKey(keyId);

    private static void Add(Dictionary<string, byte[]> keys, string? keyId, string? spkiBase64)
    {
        // A null id also fails this check, so null and a malformed id raise the same exception.
        if (!IsValidKeyId(keyId!))
        {
            throw new ArgumentException("Идентификатор ключа должен соответствовать ^[a-z0-9-]{1,32}$.", nameof(keyId));
        }
        // A duplicate id is rejected before its key is parsed.
        if (keys.ContainsKey(keyId!))
        {
            throw new ArgumentException($"Идентификатор ключа «{keyId}» повторяется.", nameof(keyId));
        }
        keys.Add(keyId!, ParseSpki(spkiBase64!));
    }

    private static byte[] ParseSpki(string? spkiBase64)
    {
        if (string.IsNullOrEmpty(spkiBase64))
        {
            throw new ArgumentException("Открытый ключ не задан.", nameof(spkiBase64));
        }
        try
        {
            var spki = Convert.FromBase64String(spkiBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // Any curve other than P-256 is rejected, even when the SubjectPublicKeyInfo itself is
            // valid. This ArgumentException is not caught by the filter below, so it keeps its own
            // message.
            if (ecdsa.ExportParameters(false).Curve.Oid.Value != NistP256Oid)
            {
                throw new ArgumentException("Ключ должен быть на кривой NIST P-256.", nameof(spkiBase64));
            }
            return spki;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Base64 and import errors are rethrown as ArgumentException, so callers handle a
            // single exception type.
            throw new ArgumentException("Ключ не является SubjectPublicKeyInfo (base64) на кривой NIST P-256.", nameof(spkiBase64), ex);
        }
    }
    // \z вместо $: завершающий перевод строки не допускается.
    [GeneratedRegex(@"^[a-z0-9-]{1,32}\z", RegexOptions.CultureInvariant)]
    private static partial Regex KeyIdPattern();
}
