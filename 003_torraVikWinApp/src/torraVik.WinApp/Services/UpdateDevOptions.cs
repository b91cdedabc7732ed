/*
 * Reads a fixed set of developer environment variables through a caller-supplied lookup and turns
 * them into one immutable options record for the update code. Resolve treats blank values as unset
 * and returns the shared None instance when nothing is set. Outside a repository clone it drops
 * every variable, except that a test-mode build keeps the source directory, test key and clock
 * trio. Each remaining value goes through a small private parser; a value that fails is left null
 * and a note explaining why is added to Notes instead of throwing. When a clone sets a source
 * directory without a kind, the installer kind defaults to MSI with an inferred culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using torraVik.Core.Update;

namespace torraVik.WinApp.Services;

public sealed partial record UpdateDevOptions(
    string? SourceDirectory,
    long? SourceBytesPerSecond,
    KeyValuePair<string, string>? TestKey,
    DateTimeOffset? Now,
    UpdateTarget? Kind,
    string? MsiCulture,
    FakeInstall? FakeInstall,
    ProductVersion? AppVersion)
{
    public const string SourceDirVariable = "TALVETEC_DEV_UPDATE_SOURCE_DIR";
    public const string SourceRateVariable = "TALVETEC_DEV_UPDATE_SOURCE_RATE";
    public const string TestKeyVariable = "TALVETEC_DEV_UPDATE_TEST_KEY";
    public const string NowVariable = "TALVETEC_DEV_UPDATE_NOW";
    public const string KindVariable = "TALVETEC_DEV_UPDATE_KIND";
    public const string FakeInstallVariable = "TALVETEC_DEV_UPDATE_FAKE_INSTALL";
    public const string AppVersionVariable = "TALVETEC_DEV_APP_VERSION";

    /// <summary>
    /// Resolve reads only the names listed here, so a new variable constant must also be added to
    /// this array.
    /// </summary>
    private static readonly string[] AllVariables = new[]
    {
        SourceDirVariable,
        SourceRateVariable,
        TestKeyVariable,
        NowVariable,
        KindVariable,
        FakeInstallVariable,
        AppVersionVariable,
    };

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes per second; a rate of 500000 is therefore rejected with a
    /// note.
    /// </summary>
    public const long MinimumBytesPerSecond = 1 << 20;
    public const int MaxFakeSeconds = 120;

    /// <summary>
    /// Holds one message for each ignored or rejected variable; a record built from parsed input
    /// can have every option null yet still carry notes.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The shared instance returned when no variable is set; all options are null and Notes is
    /// empty.
    /// </summary>
    public static UpdateDevOptions None { get; } = new(null, null, null, null, null, null, null, null);

    public static UpdateDevOptions Resolve(
        AppPaths paths,
        Func<string, string?> getEnvironmentVariable,
        bool testModeBuild)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in AllVariables)
        {
            // A whitespace-only value counts as unset, so it never reaches a parser and produces
            // no note.
            var value = Normalize(getEnvironmentVariable(name));
            if (value is not null)
            {
                values[name] = value;
            }
        }

        if (values.Count == 0)
        {
            return None;
        }

        // Clone detection rests solely on AppPaths having found a repository root.
        var isCloneBuild = paths.RepositoryRoot is not null;
        var notes = new List<string>();
        if (!isCloneBuild)
        {
            // A stray shell variable should not opt a user's installation into a
            // local source, staging key, or fixed clock.  Test-mode assemblies are the
            // only allowed source for the trio required by automated smoke checks.
            var allowed = testModeBuild
                ? new[] { SourceDirVariable, TestKeyVariable, NowVariable }
                : Array.Empty<string>();
            // Keys are copied with ToArray because removing entries while enumerating the live key
            // collection would throw; in a non-test build the allowed list is empty, so every set
            // variable is removed and noted.
            foreach (var ignored in values.Keys.Where(v => !allowed.Contains(v, StringComparer.Ordinal)).ToArray())
            {
                values.Remove(ignored);
                notes.Add($"{ignored} игнорируется: переменные разработки обновления действуют только из клона репозитория"
                    + (testModeBuild ? " и в тестовой сборке (разрешены только SOURCE_DIR, TEST_KEY и NOW)." : "."));
            }
        }

        // Clone builds hand the value to AppPaths with the repository root; installed builds
        // accept only an absolute drive-letter path.
        var sourceDirectory = values.TryGetValue(SourceDirVariable, out var source)
            // A shell variable must not turn itself into filesystem IO through UNC.
            // Non-UNC resolution stays inert and cannot probe a missing drive.
            ? isCloneBuild
                ? AppPaths.AcceptDevDirectory(paths.RepositoryRoot!, SourceDirVariable, source, notes)
                : AcceptLocalDirectory(source, notes)
            : null;
        long? sourceRate = null;
        if (values.TryGetValue(SourceRateVariable, out var rate))
        {
            // NumberStyles.None rejects signs, spaces and group separators, so "2097152" parses
            // but "+2097152" or "2,097,152" do not; an overflowing value also fails TryParse.
            if (long.TryParse(rate, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                && parsed >= MinimumBytesPerSecond)
            {
                sourceRate = parsed;
            }
            else
            {
                notes.Add($"{SourceRateVariable} игнорируется: нужно целое число байт в секунду не меньше {MinimumBytesPerSecond}.");
            }
        }

        KeyValuePair<string, string>? testKey = null;
        if (values.TryGetValue(TestKeyVariable, out var key))
        {
            testKey = ParseTestKey(key);
            if (testKey is null)
            {
                notes.Add($"{TestKeyVariable} игнорируется: нужно <идентификатор>:<открытый ключ ECDSA P-256 в base64>.");
            }
        }

        DateTimeOffset? now = null;
        if (values.TryGetValue(NowVariable, out var epoch))
        {
            now = ParseNow(epoch);
            if (now is null)
            {
                notes.Add($"{NowVariable} игнорируется: нужно время ISO 8601 с часовым поясом.");
            }
        }

        UpdateTarget? kind = null;
        string? culture = null;
        if (values.TryGetValue(KindVariable, out var requested))
        {
            // The match is exact and case-sensitive; slicing off the "msi-" prefix turns
            // "msi-en-US" into the culture "en-US".
            if (requested is "msi-ru-RU" or "msi-en-US")
            {
                kind = UpdateTarget.Msi;
                culture = requested["msi-".Length..];
            }
            else if (requested == "portable")
            {
                kind = UpdateTarget.Portable;
            }
            else
            {
                notes.Add($"{KindVariable} игнорируется: допустимо msi-ru-RU, msi-en-US или portable.");
            }
        }

        // The common clone case needs only the local source variable.  Presume an
        // MSI so the guided key/clock local proof works without also choosing an
        // installer kind.  A portable checkout must opt in explicitly.
        if (kind == null && sourceDirectory is not null && isCloneBuild)
        {
            // An unrecognised KIND value also leaves kind null, so in a clone with a source
            // directory it falls through to this MSI default after its note.
            kind = UpdateTarget.Msi;
            culture = UpdateManager.InferMsiCulture();
        }

        FakeInstall? fake = null;
        if (values.TryGetValue(FakeInstallVariable, out var code))
        {
            fake = ParseFake(code);
            if (fake is null)
            {
                notes.Add($"{FakeInstallVariable} игнорируется: нужно <код 0…65535>[:<секунды 0…{MaxFakeSeconds}>].");
            }
        }

        ProductVersion? appVersion = null;
        if (values.TryGetValue(AppVersionVariable, out var version))
        {
            if (ProductVersion.TryParse(version, out var parsedVersion))
            {
                appVersion = parsedVersion;
            }
            else
            {
                notes.Add($"{AppVersionVariable} игнорируется: нужна версия вида X.Y.Z.");
            }
        }

        return new UpdateDevOptions(sourceDirectory, sourceRate, testKey, now, kind, culture, fake, appVersion) { Notes = notes };
    }

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Non-clone local proof points the variable at a directory on the running
    // machine only.  No UNC, no network, and no filesystem probe: a stale path
    // simply fails on the first check; only shape validation happens here.
    private static string? AcceptLocalDirectory(string requested, List<string> notes)
    {
        try
        {
            // GetFullPath resolves a relative value against the current directory, and trimming
            // drops trailing separators, so "C:\src\" becomes "C:\src"; a bare "C:\" trims to
            // "C:", whose length of two fails the check below.
            var full = Path.GetFullPath(requested).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rooted = Path.IsPathRooted(full);
            // Requires the "X:" drive-letter shape and excludes anything starting with two
            // backslashes, which covers UNC and device paths.
            var hasVolume = rooted
                && !full.StartsWith(@"\\", StringComparison.Ordinal)
                && full.Length >= 3
                && full[1] == ':';
            if (hasVolume)
            {
                return full;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        // Reached both when the shape check fails and when GetFullPath throws one of the caught
        // exception types.
        notes.Add($"{SourceDirVariable} игнорируется: нужен локальный каталог с буквой диска.");
        return null;
    }

    private static KeyValuePair<string, string>? ParseTestKey(string value)
    {
        // Splits on the first colon; both the identifier and the key must be non-empty, so ":abc"
        // and "k1:" return null while "k1:MFkw..." yields id "k1".
        var separator = value.IndexOf(':');
        if (separator <= 0 || separator == value.Length - 1)
        {
            return null;
        }

        var candidate = new KeyValuePair<string, string>(value[..separator], value[(separator + 1)..]);
        try
        {
            // The trusted-key constructor validates id, ECDSA P-256, and SPKI.  The
            // environment gate layers on top and never mutates the factory keys.
            _ = UpdateTrustedKeys.Create(new[] { candidate });
            return candidate;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires the text to end with Z or a ±hh:mm offset, so "2030-01-01T00:00:00" is rejected and
    /// so is "+0300", which lacks the colon.
    /// </summary>
    [GeneratedRegex("(Z|[+-]\\d{2}:\\d{2})$")]
    private static partial Regex ExplicitOffset();

    private static DateTimeOffset? ParseNow(string value)
    {
        // An expiry clock must say which offset it means; no local-time guess.
        if (!ExplicitOffset().IsMatch(value)
            || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var now))
        {
            return null;
        }

        return now;
    }

    private static FakeInstall? ParseFake(string value)
    {
        // "1603:30" gives code 1603 and 30 seconds, "1603" gives 0 seconds, "70000" exceeds 65535,
        // and "1603:" fails because the empty second part does not parse.
        var parts = value.Split(':');
        if (parts.Length is < 1 or > 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            || code > ushort.MaxValue)
        {
            return null;
        }

        // Defaults to zero seconds when no second part is given.
        var seconds = 0;
        if (parts.Length == 2
            && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
                || seconds > MaxFakeSeconds))
        {
            return null;
        }

        return new FakeInstall(code, seconds);
    }
}
