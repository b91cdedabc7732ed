/*
 * These tests build signed update manifests in memory and run them through UpdateManifestReader
 * and then UpdateRules. Payload gives the JSON manifest, Envelope signs it with a P-256 key made
 * for each test instance, and Read checks it against Keys. A manifest that passes feeds
 * ApplyCheck, then OnDownloaded, and the resulting state drives AtExit and AtStartup. Environment
 * pins the installed version, the channel, the target and the current time, and
 * InstallContractTests reuses it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using torraVik.Core.Update;

namespace torraVik.Tests.Core.Update;

// Решения обновления от подписанного манифеста: проверка, выход, запуск.
public sealed class UpdateRulesTests
{
    /// <summary>
    /// Matches the top-level published value in Payload, so an accepted manifest records exactly
    /// this instant.
    /// </summary>
    private static readonly DateTimeOffset Published = new(2026, 10, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly ProductVersion Offered = new(1, 5, 0);

    /// <summary>
    /// A new key per test instance, so only the Keys set built below trusts its signatures.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    // Ключ теста передаётся так же, как тестовый ключ разработки (TALVETEC_DEV_UPDATE_TEST_KEY):
    // ключи продукта плюс один добавленный.
    private UpdateTrustedKeys Keys => UpdateTrustedKeys.Product.With("test-key", Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()));

    [Theory]
    [InlineData("1.4.0", UpdateCheckOutcome.Available)]
    [InlineData("1.5.0", UpdateCheckOutcome.Latest)]
    public void SignedManifestOffersNewerReleaseOfTheChannel(string installed, UpdateCheckOutcome expected)
    {
        // A null last-accepted time means no earlier manifest limits how fresh this one must be.
        var read = UpdateManifestReader.Read(Envelope(Payload()), Keys, lastAcceptedPublished: null);
        Assert.Equal(ManifestRejection.None, read.Rejection);

        var applied = UpdateRules.ApplyCheck(
            new UpdateState(), new UpdateCheckResult(read.Manifest, CheckFailure.None, "test", []), Environment(installed));

        // Installed 1.4.0 is older than the offered 1.5.0, giving Available and a pending update.
        // Installed 1.5.0 gives Latest and no pending update.
        Assert.Equal(expected, applied.Offer!.Outcome);
        Assert.Equal(Published, applied.State.LastAcceptedPublished);
        Assert.Equal(expected == UpdateCheckOutcome.Available ? Offered : null, applied.State.Pending?.Version);
    }

    [Fact]
    public void ManifestWithoutValidTrustedSignatureOrOlderThanAcceptedIsRejected()
    {
        var payload = Payload();
        // The version is raised to 1.6.0 in the payload, but the signature covers the original
        // bytes, so the signature no longer matches the content.
        var tampered = Envelope(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1.5.0", "1.6.0")), signed: payload);

        Assert.Equal(ManifestRejection.BadSignature, UpdateManifestReader.Read(tampered, Keys, null).Rejection);
        // The product keys alone do not include test-key, so a correct signature still finds no
        // trusted key.
        Assert.Equal(ManifestRejection.NoTrustedSignature, UpdateManifestReader.Read(Envelope(payload), UpdateTrustedKeys.Product, null).Rejection);
        // An envelope with an empty signatures array counts as malformed, not as untrusted.
        Assert.Equal(ManifestRejection.BadEnvelope, UpdateManifestReader.Read(Envelope(payload, withSignature: false), Keys, null).Rejection);
        // A manifest published a day before the last accepted one is refused, even with a valid
        // signature.
        Assert.Equal(ManifestRejection.OlderThanAccepted, UpdateManifestReader.Read(Envelope(payload), Keys, Published.AddDays(1)).Rejection);
    }

    [Fact]
    public void DownloadedUpdateInstallsNowAtCloseOrAtStartup()
    {
        var environment = Environment("1.4.0");
        var manifest = UpdateManifestReader.Read(Envelope(Payload()), Keys, null).Manifest;
        var offered = UpdateRules.ApplyCheck(new UpdateState(), new UpdateCheckResult(manifest, CheckFailure.None, "test", []), environment);
        var state = UpdateRules.OnDownloaded(offered.State);

        // The Now intent installs at once. A normal exit installs at close and stamps the launch
        // time with the environment's Now. During a shutdown nothing is installed.
        Assert.Equal(InstallMode.Now, UpdateRules.AtExit(state, ExitIntent.Now, shuttingDown: false, environment).Mode);
        var atClose = UpdateRules.AtExit(state, ExitIntent.Normal, shuttingDown: false, environment);
        Assert.Equal(InstallMode.Close, atClose.Mode);
        Assert.Equal(environment.Now, atClose.State.Pending!.InstallLaunchedAt);
        Assert.Null(UpdateRules.AtExit(state, ExitIntent.Normal, shuttingDown: true, environment).Mode);

        // With a downloaded update and the installer present, startup launches it in Startup mode,
        // unless the user asked to skip.
        var atStartup = UpdateRules.AtStartup(state, null, InstallerFileState.Present, skipRequested: false, environment);
        Assert.Equal(StartupAction.Launch, atStartup.Action);
        Assert.Equal(InstallMode.Startup, atStartup.State.Pending!.InstallLaunchedMode);
        Assert.Equal(StartupAction.None, UpdateRules.AtStartup(state, null, InstallerFileState.Present, skipRequested: true, environment).Action);
    }

    /// <summary>
    /// Now is one hour after Published, later than the manifest's own publication time.
    /// </summary>
    internal static UpdateEnvironment Environment(string installed) => new(
        ProductVersion.Parse(installed), UpdateChannel.Stable, UpdateTarget.Msi, "ru-RU", "2026.10", Published.AddHours(1));

    /// <summary>
    /// The single stable file matches Environment's msi target and ru-RU culture. The hash is a
    /// 64-character hex string.
    /// </summary>
    private static byte[] Payload() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        format = "torravik-update/1",
        product = "torraVik",
        published = "2026-10-01T12:00:00Z",
        channels = new
        {
            stable = new
            {
                version = Offered.ToString(),
                published = "2026-10-01T11:00:00Z",
                files = new[] { new { kind = "msi", culture = "ru-RU", name = "torraVik-1.5.0-ru-RU.msi", size = 4096, sha256 = new string('a', 64) } },
            },
        },
    });

    // Подпись — над signed (по умолчанию над самим payload).
    private byte[] Envelope(byte[] payload, byte[]? signed = null, bool withSignature = true)
    {
        // The signature covers the reader's prefix followed by the bytes. IEEE P1363 format gives
        // the fixed r‖s concatenation, 64 bytes for P-256.
        var signature = _key.SignData(
            [.. UpdateManifestReader.SignaturePrefix, .. signed ?? payload], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        object[] signatures = withSignature
            ? [new { keyId = "test-key", algorithm = UpdateManifestReader.SignatureAlgorithm, value = Convert.ToBase64String(signature) }]
            : [];
        // The payload is embedded as Base64, so the reader checks the signature over exactly these
        // bytes before parsing them.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = UpdateManifestReader.EnvelopeFormat,
            payload = Convert.ToBase64String(payload),
            signatures,
        });
    }
}
