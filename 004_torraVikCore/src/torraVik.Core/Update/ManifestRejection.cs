/*
 * Lists reasons an update manifest may be rejected; None is zero, the default value.
 */
namespace torraVik.Core.Update;

public enum ManifestRejection
{
    None,
    TooLarge,
    NotJson,
    BadEnvelope,
    UnsupportedFormat,
    NoTrustedSignature,
    BadSignature,
    BadPayload,
    WrongProduct,
    OlderThanAccepted
}
