/*
 * Drives installer downloads through a client built over a temporary source folder, the way the
 * application does, and checks three outcomes. The first is a download cut off midway and resumed
 * later from the same source, the second a hash mismatch that leaves nothing behind, and the third
 * a cancellation while a source hangs. Each test gets a fresh folder through `_folder`, which is
 * deleted after the test. Every client uses the folder's short retry and stall timeouts. Results
 * are judged by the returned state, the files left in the updates folder and the request log that
 * `Requests()` reads back.
 */
using System.Diagnostics;
using torraVik.Core.Update;
using torraVik.Network.Updates;

namespace torraVik.Tests.Network.Updates;

// Скачивание установщика так, как его ведёт приложение: UpdateClient.DownloadInstallerAsync
// из каталога-источника в папку обновлений.
public sealed class InstallerDownloadTests : IDisposable
{
    /// <summary>
    /// The release every test asks for; it matches the "2.0.0" the tests publish.
    /// </summary>
    private static readonly ProductVersion Version = new(2, 0, 0);
    private readonly UpdateSourceFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Download_CutMidway_ResumesFromTheSourceItStartedOn()
    {
        // At 64 KiB the installer is sixteen times the 4096-byte read buffer of the shared
        // options, so cancelling on the first reported bytes lands well before the end and leaves
        // a partial file.
        var installer = UpdateSourceFolder.Installer(64 * 1024);
        _folder.Publish("site", "2.0.0", installer);
        var file = _folder.Publish("github", "2.0.0", installer);
        // Identical bytes sit on both sources, but the site answers 503, so the first download can
        // only run from github.
        _folder.Mark("site", "_status", "503");
        // The finished file lands under its own name in the updates folder; until then the data
        // sits beside it as ".part", with a ".part.json" companion.
        var final = Path.Combine(_folder.Updates, file.Name);

        // Приложение закрыто посреди скачивания с github.
        using var cut = new CancellationTokenSource();
        InstallerDownloadResult first;
        using (var client = _folder.Client())
        {
            // The progress callback cancels as soon as any bytes have arrived. The client is
            // disposed when the block ends, so the second attempt runs on a new client, as after a
            // restart.
            first = await client.DownloadInstallerAsync(Version, file, _folder.Updates,
                new Inline(progress => { if (progress.ReceivedBytes > 0) cut.Cancel(); }), cut.Token);
        }
        // This length is the offset the resumed request has to start from.
        var kept = new FileInfo(final + ".part").Length;
        Assert.Equal(InstallerDownloadState.Cancelled, first.State);
        Assert.InRange(kept, 1, installer.Length - 1);

        // Следующий запуск: сайт ожил, но начатый файл докачивается с github с того же места.
        File.Delete(Path.Combine(_folder.Root, "site", "_status"));
        using (var client = _folder.Client())
        {
            // A null progress reporter is passed; the resumed run reports no progress.
            var second = await client.DownloadInstallerAsync(Version, file, _folder.Updates, null, CancellationToken.None);
            Assert.Equal((InstallerDownloadState.Success, final), (second.State, second.FilePath));
        }

        Assert.Equal(installer, File.ReadAllBytes(final));
        Assert.False(File.Exists(final + ".part") || File.Exists(final + ".part.json"));
        // `Requests()` drops the first tab field of each log line, leaving source, path and Range
        // header. If 4096 bytes had been kept, the expected line would end in "bytes=4096-".
        Assert.Equal($"github\tv2.0.0/{file.Name}\tbytes={kept}-", _folder.Requests()[^1]);
    }

    [Fact]
    public async Task Download_HashMismatch_FailsAndKeepsNoBytes()
    {
        var installer = UpdateSourceFolder.Installer(20_000);
        var wrong = new string('0', 64);
        _folder.Publish("site", "2.0.0", installer, sha256: wrong);
        // Both sources carry the same wrong hash, so falling back to the other source cannot
        // rescue the download.
        var file = _folder.Publish("github", "2.0.0", installer, sha256: wrong);
        using var client = _folder.Client();

        var result = await client.DownloadInstallerAsync(Version, file, _folder.Updates, null, CancellationToken.None);

        Assert.Equal((InstallerDownloadState.Failed, InstallerDownloadError.HashMismatch), (result.State, result.Error));
        // The folder must hold neither the installer nor any ".part" or ".part.json" leftovers.
        Assert.Empty(Directory.GetFiles(_folder.Updates));
    }

    [Fact]
    public async Task Download_CancelledWhileSourceHangs_StopsAtOnceWithoutTryingTheNextSource()
    {
        var file = _folder.Publish("site", "2.0.0", UpdateSourceFolder.Installer(20_000));
        _folder.Publish("github", "2.0.0", UpdateSourceFolder.Installer(20_000));
        // The `_hang` marker makes the site stall far longer than the 200 ms the token allows.
        _folder.Mark("site", "_hang", "30");
        using var client = _folder.Client();
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var watch = Stopwatch.StartNew();

        var result = await client.DownloadInstallerAsync(Version, file, _folder.Updates, null, cancel.Token);

        Assert.Equal((InstallerDownloadState.Cancelled, InstallerDownloadError.None), (result.State, result.Error));
        // Finishing under the 2-second stall timeout shows the run ended on the token, not on
        // stall detection.
        Assert.True(watch.Elapsed < UpdateSourceFolder.Options.StallTimeout, $"{watch.Elapsed}");
        // Every request went to the site, so the cancellation did not move on to github.
        Assert.All(_folder.Requests(), line => Assert.StartsWith("site\t", line));
    }

    /// <summary>
    /// Unlike `Progress&lt;T&gt;`, this adapter calls the delegate directly inside `Report`, so the
    /// cancel happens on the reporting call itself, before the next read.
    /// </summary>
    private sealed class Inline(Action<InstallerDownloadProgress> report) : IProgress<InstallerDownloadProgress>
    {
        public void Report(InstallerDownloadProgress value) => report(value);
    }
}
