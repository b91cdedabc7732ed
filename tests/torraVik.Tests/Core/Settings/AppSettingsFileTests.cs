/*
 * Checks that settings saved by one instance are read back by a fresh instance. It also checks
 * that a damaged file is moved aside and defaults are returned, and that a file from a newer
 * schema is read but never overwritten. Each test gets its own temporary directory, and every
 * `File()` call builds a new `AppSettingsFile` over it, as the next program start would.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Settings;

namespace torraVik.Tests.Core.Settings;

// Файл настроек: сохранение и чтение, повреждённый и более новый файл.
public sealed class AppSettingsFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own empty temporary
    /// directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("torraVik-settings-").FullName;

    /// <summary>
    /// Deletes the directory with everything the test left in it, including any `.bad-*` copies.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// A new instance per call, so nothing cached in memory can carry over between save and load.
    /// The name hides `System.IO.File`, which is why the tests spell that type out in full.
    /// </summary>
    private AppSettingsFile File() => new(_directory, TimeProvider.System, NullLogger<AppSettingsFile>.Instance);

    [Fact]
    public async Task SavedSettingsAreReadBackByTheNextStart()
    {
        // Before anything is saved, the file is absent: the load gives default settings, status
        // `Missing` and null for the last field.
        Assert.Equal(new AppSettingsLoadResult(new AppSettings(), AppSettingsLoadStatus.Missing, null), File().Load());
        // Every section is set away from its default, so a section that fails to round-trip makes
        // the later equality fail.
        var settings = new AppSettings
        {
            Recording = new RecordingSettings { Microphone = "id:{0.0.1}", MeName = "Вика", ConsentConfirmed = true, ConsentReminder = false, MultipleMicSpeakers = true },
            Appearance = new AppearanceSettings { Theme = ThemeChoice.Dark, Language = LanguageChoice.English },
            Windows = new WindowSettings { RecordingView = RecordingView.Dock },
            FirstRun = new FirstRunSettings { Completed = true },
            License = new LicenseSettings { Usage = UsageType.Commercial, AcceptedEula = "2026.10-beta1" },
            Support = new SupportSettings { BannerHiddenUntil = new DateTimeOffset(2026, 11, 1, 10, 0, 0, TimeSpan.Zero) },
            Overlaps = new OverlapSettings { AutoProcess = true },
        };

        // Save and load use separate instances, so the data can only come from the file on disk.
        await File().SaveAsync(settings, CancellationToken.None);
        var loaded = await File().LoadAsync(CancellationToken.None);

        Assert.Equal(AppSettingsLoadStatus.Loaded, loaded.Status);
        Assert.Equal(settings, loaded.Settings);
    }

    [Fact]
    public void DamagedFileIsSetAsideAndNewerFileIsNotOverwritten()
    {
        var path = Path.Combine(_directory, AppSettingsFile.FileName);
        // JSON cut off in the middle of an object, which cannot be parsed.
        System.IO.File.WriteAllText(path, "{\"schemaVersion\": 1, \"recording\": ");

        var damaged = File().Load();

        // A broken file counts as an incompatible format, and defaults are returned in its place.
        Assert.Equal((AppSettingsLoadStatus.IncompatibleFormat, new AppSettings()), (damaged.Status, damaged.Settings));
        // The broken file is no longer under its own name, so the next save cannot collide with
        // it.
        Assert.False(System.IO.File.Exists(path));
        // It is kept as exactly one `<FileName>.bad-*` copy.
        Assert.Single(Directory.GetFiles(_directory, AppSettingsFile.FileName + ".bad-*"));

        // Schema version 2 with an extra `accent` key: the known `theme` value is still read.
        const string newer = "{\"schemaVersion\": 2, \"appearance\": {\"theme\": \"light\", \"accent\": \"teal\"}}";
        System.IO.File.WriteAllText(path, newer);
        var file = File();
        var loaded = file.Load();

        // The load reports `TooNew`, yet the theme from the newer file is applied.
        Assert.Equal((AppSettingsLoadStatus.TooNew, ThemeChoice.Light), (loaded.Status, loaded.Settings.Appearance.Theme));
        // The instance that loaded a newer file refuses to write, so saving cannot drop fields it
        // does not know.
        Assert.Throws<InvalidOperationException>(() => file.Save(loaded.Settings));
        // The newer file stays byte for byte as written.
        Assert.Equal(newer, System.IO.File.ReadAllText(path));
    }
}
