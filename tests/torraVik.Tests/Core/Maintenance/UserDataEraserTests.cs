/*
 * Builds a fake user-data tree under a temporary root, then checks what UserDataEraser deletes,
 * how it sums the freed bytes by category, and that a location not owned by the product is only
 * reported. Each test instance gets its own root, which Dispose removes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Maintenance;
using torraVik.Core.Settings;

namespace torraVik.Tests.Core.Maintenance;

// Стирание данных пользователя: хранилище, модели и служебные файлы; чужие места не трогаются.
public sealed class UserDataEraserTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torraVik-erase-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Zero-filled files of a chosen size make the byte totals exact.
    /// </summary>
    private string Write(string relative, int bytes)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public async Task ProductOwnedLocationsAreErasedAndOtherFilesStay()
    {
        Write("store/audio/1/mic.opus", 3000);
        Write("store/torraVik.db", 4096);
        Write("store/torraVik.db-wal", 100);
        Write("models/sherpa/silero_vad.onnx", 500);
        Write("app/" + AppSettingsFile.FileName, 10);
        Write("app/update-state.json", 20);
        Write("app/logs/torraVik.log", 30);
        Write("app/updates/torraVik-1.5.0.msi", 40);
        // A file the eraser does not recognise inside an owned location; it must survive.
        var foreign = Write("app/notes.txt", 7);

        var report = await new UserDataEraser(NullLogger<UserDataEraser>.Instance).EraseAsync(
        [
            new UserDataLocation(UserDataKind.Store, Path.Combine(_root, "store"), isProductOwned: true),
            new UserDataLocation(UserDataKind.Models, Path.Combine(_root, "models"), isProductOwned: true),
            new UserDataLocation(UserDataKind.AppData, Path.Combine(_root, "app"), isProductOwned: true),
        ], CancellationToken.None);

        Assert.True(report.IsClean, string.Join("; ", report.Problems));
        // Audio is the 3000-byte .opus file; database is 4096 + 100 from the WAL file = 4196;
        // other is 500 for the model + 10 + 20 + 30 + 40 for the app files = 600.
        Assert.Equal((3000L, 4196L, 600L), (report.AudioBytes, report.DatabaseBytes, report.OtherBytes));
        Assert.False(Directory.Exists(Path.Combine(_root, "store")));
        Assert.False(Directory.Exists(Path.Combine(_root, "models")));
        // The app directory stays because the foreign file is still in it, and that file is all it
        // holds.
        Assert.Equal([foreign], Directory.GetFileSystemEntries(Path.Combine(_root, "app")));
    }

    [Fact]
    public async Task LocationNotOwnedByTheProductIsOnlyReported()
    {
        var model = Write("elsewhere/models/model.onnx", 100);
        // Marked as not product-owned, with a reason string, so the eraser must list it under
        // Skipped.
        var skipped = new UserDataLocation(UserDataKind.Models, Path.GetDirectoryName(model)!, isProductOwned: false, "environment");

        var report = await new UserDataEraser(NullLogger<UserDataEraser>.Instance).EraseAsync([skipped], CancellationToken.None);

        Assert.Equal(skipped, Assert.Single(report.Skipped));
        // A skipped location adds no bytes, and its file stays on disk.
        Assert.Equal(0, report.OtherBytes);
        Assert.True(File.Exists(model));
    }
}
