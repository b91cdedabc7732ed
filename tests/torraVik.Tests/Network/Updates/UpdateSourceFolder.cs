using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Update;
using torraVik.Network.Updates;

namespace torraVik.Tests.Network.Updates;

/// <summary>
/// Каталог источников обновления в той раскладке, что читает <see cref="UpdateClient.FromDirectory"/>
/// (<c>site/</c>, <c>github/latest/</c>, <c>github/v&lt;версия&gt;/</c>), с манифестом, подписанным
/// собственным ключом P-256 теста. Ключ доверия передаётся так же, как его передаёт
/// TALVETEC_DEV_UPDATE_TEST_KEY: <c>UpdateTrustedKeys.Product.With(id, spki)</c>.
/// </summary>
internal sealed class UpdateSourceFolder : IDisposable
{
    public const string KeyId = "test-key";
    /// <summary>
    /// Fixed time written into both manifest "published" fields. ApplyCheck tests expect it back as
    /// LastAcceptedPublished.
    /// </summary>
    public static readonly DateTimeOffset Published = new(2026, 10, 1, 12, 0, 0, TimeSpan.Zero);

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// A fresh temporary tree per instance; Dispose removes it recursively.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("torravik-update-").FullName;

    /// <summary>Папка скачанных обновлений (вне каталогов источников).</summary>
    public string Updates => Path.Combine(Root, ".updates");

    /// <summary>Значение TALVETEC_DEV_UPDATE_TEST_KEY для ключа теста: <c>&lt;идентификатор&gt;:&lt;SPKI в base64&gt;</c>.</summary>
    public string TestKeyVariable => KeyId + ":" + Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Product keys plus this instance's public key, the same pair a manifest signed by _key
    /// verifies against.
    /// </summary>
    public UpdateTrustedKeys Keys =>
        UpdateTrustedKeys.Product.With(KeyId, Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()));

    /// <summary>Короткие паузы и таймауты, чтобы сбои и повторы шли за доли секунды.</summary>
    public static UpdateClientOptions Options { get; } = new()
    {
        Retries = 1,
        RetryDelays = [TimeSpan.FromMilliseconds(10)],
        StallTimeout = TimeSpan.FromSeconds(2),
        ManifestRequestTimeout = TimeSpan.FromSeconds(2),
        BufferBytes = 4096,
        ProgressInterval = TimeSpan.Zero,
    };

    public UpdateClient Client() =>
        UpdateClient.FromDirectory(Root, null, Options, TimeProvider.System, NullLoggerFactory.Instance);

    /// <summary>
    /// Выкладывает установщик ru-RU выпуска <paramref name="version"/> канала stable в источник
    /// <paramref name="source"/> ("site" или "github") и подписанный манифест к нему.
    /// </summary>
    /// <param name="sha256">Отпечаток в манифесте; по умолчанию — настоящий.</param>
    /// <param name="signer">Чем подписать; по умолчанию — ключом теста.</param>
    public UpdateFile Publish(string source, string version, byte[] installer, string? sha256 = null, ECDsa? signer = null)
    {
        // A sha256 override changes only the manifest entry; the bytes written to disk stay the
        // real installer.
        var file = new UpdateFile(UpdateFileKind.Msi, "ru-RU", $"torraVik-{version}-win-x64-ru-RU.msi", installer.Length,
            sha256 ?? Convert.ToHexStringLower(SHA256.HashData(installer)), installer.Length * 2L);
        // github keeps files under v<version> and the manifest under latest. For site the empty
        // segment leaves both at the source root.
        var filesDirectory = Path.Combine(Root, source, source == "github" ? "v" + version : string.Empty);
        var manifestDirectory = Path.Combine(Root, source, source == "github" ? "latest" : string.Empty);
        Directory.CreateDirectory(filesDirectory);
        Directory.CreateDirectory(manifestDirectory);
        File.WriteAllBytes(Path.Combine(filesDirectory, file.Name), installer);

        // In a $$ raw string, {{...}} interpolates while single braces stay literal JSON.
        var payload = Encoding.UTF8.GetBytes($$"""
            {"format":"torravik-update/1","product":"torraVik","published":"{{UpdateJson.FormatTime(Published)}}",
             "channels":{"stable":{"version":"{{version}}","published":"{{UpdateJson.FormatTime(Published)}}",
               "files":[{"kind":"msi","culture":"ru-RU","name":"{{file.Name}}","size":{{file.Size}},
                         "sha256":"{{file.Sha256}}","installedSize":{{file.InstalledSize}} }]} } }
            """);
        // The signature covers SignaturePrefix followed by the payload. The envelope carries only
        // the payload.
        byte[] signed = [.. UpdateManifestReader.SignaturePrefix, .. payload];
        // P1363 format is r and s concatenated, 64 bytes for P-256, not DER.
        var signature = (signer ?? _key).SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // keyId is always KeyId, even with another signer, so a foreign key yields a bad signature
        // rather than an unknown key.
        File.WriteAllText(Path.Combine(manifestDirectory, UpdateSources.ManifestFileName), $$"""
            {"format":"torravik-update-envelope/1","payload":"{{Convert.ToBase64String(payload)}}",
             "signatures":[{"keyId":"{{KeyId}}","algorithm":"ecdsa-p256-sha256","value":"{{Convert.ToBase64String(signature)}}"}]}
            """);
        return file;
    }

    /// <summary>Файл-метка источника: <c>_status</c> (код HTTP) или <c>_hang</c> (секунды).</summary>
    public void Mark(string source, string marker, string value)
    {
        // Creates the source folder so a marker works even before or without Publish.
        Directory.CreateDirectory(Path.Combine(Root, source));
        File.WriteAllText(Path.Combine(Root, source, marker), value);
    }

    /// <summary>Строки requests.log: источник, путь, Range.</summary>
    public string[] Requests() => File.ReadAllLines(Path.Combine(Root, "requests.log"))
        .Select(line => string.Join('\t', line.Split('\t').Skip(1))).ToArray();

    /// <summary>
    /// Deterministic bytes: the same length always gives the same content and SHA-256.
    /// </summary>
    public static byte[] Installer(int length) => [.. Enumerable.Range(0, length).Select(i => (byte)(i * 31 + i / 256))];

    public void Dispose()
    {
        _key.Dispose();
        // The key is disposed first; the tree delete is recursive and also removes requests.log.
        Directory.Delete(Root, recursive: true);
    }
}
