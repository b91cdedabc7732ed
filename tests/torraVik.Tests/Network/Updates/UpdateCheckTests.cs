/*
 * Runs update checks through a client over a temporary source folder and feeds each result through
 * `UpdateRules.ApplyCheck`, as the application does. The tests cover a published version that is
 * newer or equal to the installed one, a manifest signed by a key the client does not trust, and a
 * site answering 503 so the check falls back to github. The trusted keys come from the folder's
 * own test key, so only manifests signed with that key are meant to pass.
 */
using System.Security.Cryptography;
using torraVik.Core.Update;

namespace torraVik.Tests.Network.Updates;

// Проверка обновлений так, как её ведёт приложение: UpdateClient.CheckAsync по каталогу-источнику,
// итог — в UpdateRules.ApplyCheck.
public sealed class UpdateCheckTests : IDisposable
{
    private readonly UpdateSourceFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// The installed environment matches what `Publish` writes: stable channel, MSI target and
    /// ru-RU culture. The last argument is the publish time stamped on every manifest the folder
    /// writes.
    /// </summary>
    private static UpdateEnvironment Installed(string version) => new(
        ProductVersion.Parse(version), UpdateChannel.Stable, UpdateTarget.Msi, "ru-RU", "1", UpdateSourceFolder.Published);

    [Theory]
    [InlineData("1.0.0", UpdateCheckOutcome.Available)]
    [InlineData("2.0.0", UpdateCheckOutcome.Latest)]
    public async Task Check_FindsNewerVersionOnTheChannelOrNone(string installed, UpdateCheckOutcome expected)
    {
        var file = _folder.Publish("site", "2.0.0", UpdateSourceFolder.Installer(1000));
        using var client = _folder.Client();

        // Source names come back prefixed with "directory-", e.g. "directory-site" for the site
        // folder.
        var result = await client.CheckAsync(_folder.Keys, null, CancellationToken.None);
        // The check starts from an empty state, so any pending update or accepted time comes from
        // this check alone.
        var applied = UpdateRules.ApplyCheck(new UpdateState(), result, Installed(installed));

        Assert.Equal(("directory-site", CheckFailure.None), (result.Source, applied.Failure));
        Assert.Equal(expected, applied.Offer!.Outcome);
        // A pending file is recorded only when a newer version is offered: with 1.0.0 installed it
        // is the published file name, with 2.0.0 installed there is none.
        Assert.Equal(expected == UpdateCheckOutcome.Available ? file.Name : null, applied.State.Pending?.FileName);
        // The publish time is accepted even when the installed version is already the latest.
        Assert.Equal(UpdateSourceFolder.Published, applied.State.LastAcceptedPublished);
    }

    [Fact]
    public async Task Check_RejectsManifestWithBadSignature()
    {
        // A fresh key gives a correctly shaped signature under the trusted key id, yet one the
        // trusted public key cannot verify.
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _folder.Publish("site", "2.0.0", UpdateSourceFolder.Installer(1000), signer: stranger);
        using var client = _folder.Client();

        var result = await client.CheckAsync(_folder.Keys, null, CancellationToken.None);
        var applied = UpdateRules.ApplyCheck(new UpdateState(), result, Installed("1.0.0"));

        // The only signed manifest is rejected, so no manifest is returned and the check ends
        // unconfirmed.
        Assert.Null(result.Manifest);
        Assert.Equal(CheckFailure.NotConfirmed, result.Failure);
        // The predicate requires exactly one failure for the site; a separate entry for the empty
        // github source is still allowed.
        var site = Assert.Single(result.Failures, failure => failure.Source == "directory-site");
        Assert.Equal((SourceFailureKind.Corrupted, ManifestRejection.BadSignature), (site.Kind, site.Rejection));
        Assert.Null(applied.State.Pending);
    }

    [Fact]
    public async Task Check_SourceAnswering503_FallsBackToTheOtherSource()
    {
        _folder.Publish("site", "2.0.0", UpdateSourceFolder.Installer(1000));
        _folder.Publish("github", "2.0.0", UpdateSourceFolder.Installer(1000));
        // The marker makes the site answer 503 while github serves the same release.
        _folder.Mark("site", "_status", "503");
        using var client = _folder.Client();

        var result = await client.CheckAsync(_folder.Keys, null, CancellationToken.None);

        Assert.Equal(("directory-github", CheckFailure.None), (result.Source, result.Failure));
        Assert.Equal(new ProductVersion(2, 0, 0), result.Manifest!.For(UpdateChannel.Stable)!.Version);
        // github succeeded, so the site's 503 is the only failure recorded.
        var site = Assert.Single(result.Failures);
        Assert.Equal(("directory-site", SourceFailureKind.HttpError, (int?)503), (site.Source, site.Kind, site.HttpStatus));
    }
}
