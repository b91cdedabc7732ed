using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace torraVik.Core.Update;

/// <summary>
/// Outcome of reading one envelope.
/// </summary>
/// <param name="Manifest">The verified manifest, null when refused.</param>
/// <param name="Rejection">Why the envelope was refused, or <see cref="ManifestRejection.None"/>.</param>
/// <param name="KeyId">The key whose signature was verified.</param>
/// <remarks>
/// A rejected result carries no data at all.
/// </remarks>
public sealed record ManifestReadResult(UpdateManifest? Manifest, ManifestRejection Rejection, string? KeyId);

/// <summary>
/// Reads an update manifest and refuses anything it cannot prove.
/// </summary>
/// <remarks>
/// The envelope is read from bytes that are already in memory: the downloader
/// verifies what it stored rather than signing a live stream. Every signature is
/// checked against the exact bytes that were signed, before the payload is
/// parsed, so no unverified field ever decides anything. A manifest that is
/// valid but older than the last one accepted is refused too: updates only move
/// forward, and signing proves provenance, doesn't give freshness.
/// </remarks>
public static class UpdateManifestReader
{
    /// <summary>Largest envelope read at all.</summary>
    public const int MaxEnvelopeBytes = 64 * 1024;

    /// <summary>
    /// Largest signed payload accepted.
    /// </summary>
    public const int MaxPayloadBytes = 48 * 1024;

    /// <summary>
    /// Largest notes kept per language.
    /// </summary>
    public const int MaxNotesLength = 4000;

    /// <summary>The format tag of the envelope.</summary>
    public const string EnvelopeFormat = "torravik-update-envelope/1";

    /// <summary>The format tag of the signed payload.</summary>
    public const string PayloadFormat = "torravik-update/1";

    /// <summary>
    /// The product a manifest must name: a signature is per product, so
    /// one product's feed cannot move another's installation.
    /// </summary>
    public const string ProductName = "torraVik";

    /// <summary>The only signature algorithm accepted.</summary>
    public const string SignatureAlgorithm = "ecdsa-p256-sha256";

    private const int MaxSignatures = 4;
    /// <summary>
    /// 64 bytes matches two 32-byte P-256 halves; any signature decoding to another length fails
    /// the whole envelope.
    /// </summary>
    private const int SignatureBytes = 64;

    /// <summary>Bytes prepended to the payload when it is signed.</summary>
    /// <remarks>
    /// Declared so that signing and verification cannot differ by one byte, and
    /// so that another protocol's signature can never satisfy this one: the
    /// verifier hashes exactly these bytes followed by the payload.
    /// </remarks>
    public static ReadOnlySpan<byte> SignaturePrefix => "torraVik update manifest v1\0"u8;

    /// <summary>
    /// Reads one envelope.
    /// </summary>
    /// <param name="envelope">The envelope bytes.</param>
    /// <param name="keys">The keys trusted at compile time.</param>
    /// <param name="lastAcceptedPublished">
    /// The newest manifest already accepted, so an older signed file is not
    /// taken for a fresher one. Null on the first check.
    /// </param>
    /// <returns>The verified manifest, or why it was refused.</returns>
    public static ManifestReadResult Read(
        ReadOnlySpan<byte> envelope, UpdateTrustedKeys keys, DateTimeOffset? lastAcceptedPublished)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // The cap is checked on the raw bytes, BOM included, before any copy or parse is made.
        if (envelope.Length > MaxEnvelopeBytes)
        {
            return Reject(ManifestRejection.TooLarge);
        }

        // The producer writes UTF-8 without a byte-order mark, but a BOM costs
        // nothing and a hand-made test file should still be read.
        var bom = new byte[] { 0xEF, 0xBB, 0xBF };
        var trimmedSpan = envelope.StartsWith(bom) ? envelope[bom.Length..] : envelope;
        // JsonDocument keeps the memory it parses, and a span cannot be held, so the bytes are
        // copied into an array.
        var trimmed = trimmedSpan.ToArray();

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(trimmed, UpdateJson.ReadOptions);
        }
        catch (JsonException)
        {
            return Reject(ManifestRejection.NotJson);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Reject(ManifestRejection.NotJson);
            }

            // A missing or non-string tag is a malformed envelope. A readable tag naming another
            // format is reported separately as unsupported.
            if (!TryString(root, "format", out var format))
            {
                return Reject(ManifestRejection.BadEnvelope);
            }

            if (format != EnvelopeFormat)
            {
                return Reject(ManifestRejection.UnsupportedFormat);
            }

            // These checks short-circuit left to right. Signatures are not read when the payload
            // fails to decode, and every failure here gets the same rejection.
            if (!TryString(root, "payload", out var payloadText) ||
                !TryDecodePayload(payloadText, out var payload) ||
                !TryReadSignatures(root, out var signatures))
            {
                return Reject(ManifestRejection.BadEnvelope);
            }

            // The signed bytes are the payload exactly as encoded, not a
            // re-serialised parse of it, so no JSON round trip can change what
            // the signature covered.
            var verdict = CheckSignatures(keys, payload, signatures, out var keyId);
            if (verdict != ManifestRejection.None)
            {
                return Reject(verdict);
            }

            var parsed = UpdateManifestPayload.TryParse(payload, out var manifest);
            if (parsed != ManifestRejection.None)
            {
                return Reject(parsed);
            }

            // Only a strictly older Published is refused. A manifest equal to the last accepted
            // one, such as the same file read again, still passes.
            if (lastAcceptedPublished is { } last && manifest!.Published < last)
            {
                return Reject(ManifestRejection.OlderThanAccepted);
            }

            return new ManifestReadResult(manifest, ManifestRejection.None, keyId);
        }
    }

    /// <summary>
    /// KeyId is dropped as well, so a refused read never names a key.
    /// </summary>
    private static ManifestReadResult Reject(ManifestRejection rejection) =>
        new(null, rejection, null);

    private static bool TryString(JsonElement parent, string name, out string? value)
    {
        value = null;
        return parent.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? (value = element.GetString()) is not null
            : false;
    }

    private static bool TryDecodePayload(string text, out byte[] payload)
    {
        payload = Array.Empty<byte>();
        return TryDecodeBase64(text, out var bytes)
            && bytes.Length is > 0 and var length
            && length <= MaxPayloadBytes
            && (payload = bytes) is not null;
    }

    private static bool TryDecodeBase64(string text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // The text must already be canonical base64: no whitespace, and a length that is a
        // multiple of 4. Convert alone would skip whitespace. A misplaced '=' gets past this
        // filter but is refused by the decoder.
        if (string.IsNullOrEmpty(text) || text.Length % 4 != 0 || !text.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '='))
        {
            return false;
        }

        // This is an upper bound. A 64-byte signature is 88 characters ending in "==", so the
        // buffer holds 66 bytes and 64 are written.
        var buffer = new byte[text.Length / 4 * 3];
        if (!Convert.TryFromBase64String(text, buffer, out var written))
        {
            return false;
        }

        bytes = buffer[..written];
        return true;
    }

    private static bool TryReadSignatures(
        JsonElement root, out List<(string KeyId, byte[] Value)> signatures)
    {
        signatures = new List<(string, byte[])>();

        // The count includes entries with unrecognised algorithms, so at most 4 entries of any
        // kind are read. If none use the accepted algorithm, the list stays empty and the check
        // later yields NoTrustedSignature.
        if (!root.TryGetProperty("signatures", out var array) || array.ValueKind != JsonValueKind.Array
            || array.GetArrayLength() is < 1 or > MaxSignatures)
        {
            return false;
        }

        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object
                || !TryString(element, "keyId", out var keyId)
                || !TryString(element, "algorithm", out var algorithm)
                || !TryString(element, "value", out var encoded))
            {
                return false;
            }

            // An unrecognised algorithm is its own signature and cannot be
            // checked by this code, so it neither counts nor fails the file:
            // that is how the trust set can one day grow a second scheme.
            if (algorithm != SignatureAlgorithm)
            {
                continue;
            }

            // Key ids are validated only on entries whose algorithm is checked here.
            if (!UpdateTrustedKeys.IsValidKeyId(keyId) || !TryDecodeBase64(encoded, out var signature)
                || signature.Length != SignatureBytes)
            {
                return false;
            }

            signatures.Add((keyId, signature));
        }

        return true;
    }

    private static ManifestRejection CheckSignatures(
        UpdateTrustedKeys keys, byte[] payload, List<(string KeyId, byte[] Value)> signatures,
        out string? verifiedKeyId)
    {
        verifiedKeyId = null;

        // The prefix is what makes one signing protocol's bytes unusable for
        // another: a signature over a bare payload, or over some other product's
        // manifest, does not verify here.
        var signed = new byte[SignaturePrefix.Length + payload.Length];
        SignaturePrefix.CopyTo(signed);
        payload.CopyTo(signed, SignaturePrefix.Length);
        var recognised = false;

        foreach (var (keyId, value) in signatures)
        {
            // Signatures by untrusted keys are skipped rather than refused. Every signature by a
            // trusted key, including a repeated one, must verify.
            if (!keys.Contains(keyId))
            {
                continue;
            }

            recognised = true;
            if (!keys.Verify(keyId, signed, value))
            {
                // One failed signature with a key we trust: the file is refused.
                // Checking only the first recognised signature would let a bad
                // one hide behind one that verified.
                verifiedKeyId = null;
                return ManifestRejection.BadSignature;
            }

            // When several signatures verify, the first trusted key is the one reported.
            verifiedKeyId ??= keyId;
        }

        // A file signed only by unknown keys is kept distinct from one that failed verification.
        return recognised ? ManifestRejection.None : ManifestRejection.NoTrustedSignature;
    }
}
