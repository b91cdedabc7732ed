/*
 * Serializes an InstallPlan into one JSON object: format number, mode and language, nested "app"
 * and "installer" objects, both versions, relaunch and skip settings, log and result paths, and an
 * optional "fake" block. The whole document is built in a memory buffer first. It is then handed
 * to UpdateJson.WriteAtomic, so the target path is untouched until serialization has finished.
 */
using System.IO;
using System.Text.Json;

namespace torraVik.Core.Update;

/// <summary>
/// Запись исполняемого плана <c>install-plan.json</c>.
/// </summary>
public static class InstallPlanFile
{
    /// <summary>Имя файла исполняемого плана.</summary>
    public const string FileName = "install-plan.json";

    /// <summary>Атомарная (временный + замена) запись плана.</summary>
    public static void Write(string path, InstallPlan plan)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(plan);

        using var buffer = new MemoryStream();
        // The inner using block disposes the writer, which flushes it, before buffer.ToArray()
        // runs; reading the buffer inside this block could miss the end of the JSON.
        using (var writer = new Utf8JsonWriter(buffer, UpdateJson.WriteOptions))
        {
            writer.WriteStartObject();
            // The format written is always InstallPlan.CurrentFormat, not a value carried by the
            // plan itself.
            writer.WriteNumber("format", InstallPlan.CurrentFormat);
            writer.WriteString("mode", UpdateNames.Of(plan.Mode));
            writer.WriteString("language", plan.Language);

            writer.WriteStartObject("app");
            writer.WriteNumber("pid", plan.AppProcessId);
            writer.WriteNumber("startTimeUtcTicks", plan.AppStartTimeUtcTicks);
            writer.WriteString("exe", plan.AppExe);
            writer.WriteString("installFolder", plan.InstallFolder);
            writer.WriteEndObject();

            writer.WriteStartObject("installer");
            writer.WriteString("path", plan.InstallerPath);
            writer.WriteNumber("size", plan.InstallerSize);
            writer.WriteString("sha256", plan.InstallerSha256);
            writer.WriteEndObject();

            writer.WriteString("currentVersion", plan.CurrentVersion.ToString());
            writer.WriteString("targetVersion", plan.TargetVersion.ToString());
            writer.WriteBoolean("relaunchAlways", plan.RelaunchAlways);
            writer.WriteNumber("skipSeconds", plan.SkipSeconds);
            writer.WriteString("msiLog", plan.MsiLogPath);
            writer.WriteString("result", plan.ResultPath);
            writer.WriteString("updaterLog", plan.UpdaterLogPath);

            // When Fake is null, "fake" is still written as an explicit JSON null, so the key is
            // present in every plan.
            if (plan.Fake is { } fake)
            {
                writer.WriteStartObject("fake");
                writer.WriteNumber("exitCode", fake.ExitCode);
                writer.WriteNumber("seconds", fake.Seconds);
                // An unset RelaunchVersion passes a null string, which Utf8JsonWriter writes as
                // JSON null rather than omitting the key.
                writer.WriteString("relaunchVersion", fake.RelaunchVersion?.ToString());
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNull("fake");
            }

            writer.WriteEndObject();
        }

        UpdateJson.WriteAtomic(path, buffer.ToArray());
    }
}
