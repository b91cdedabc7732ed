using System;

namespace torraVik.Core.Update;

/// <summary>Результат подбора установочного файла.</summary>
public sealed record UpdateSelection(
    UpdateCheckOutcome Outcome, UpdateRelease? Release, UpdateFile? File);

/// <summary>
/// Выбор файла по треку (не берём сборку с максимальным номером),
/// языку MSI и установленной версии. Нет совместимого файла — это
/// «без обновлений», отката на другой трек нет.
/// </summary>
public static class UpdateSelector
{
    public static UpdateSelection Select(UpdateManifest manifest,
        ProductVersion installed, UpdateChannel channel,
        UpdateTarget target, string? msiCulture)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (target == UpdateTarget.Msi && string.IsNullOrEmpty(msiCulture))
            throw new ArgumentException("Для установки MSI нужен язык MSI.",
                nameof(msiCulture));
        var release = manifest.For(channel);
        if (release is null)
            return new UpdateSelection(UpdateCheckOutcome.Latest, null, null);
        if (release.Version < installed)
            return new UpdateSelection(
                UpdateCheckOutcome.NotConfirmed, release, null);
        if (release.Version == installed)
            return new UpdateSelection(
                UpdateCheckOutcome.Latest, release, null);
        if (target == UpdateTarget.Portable)
            return new UpdateSelection(
                UpdateCheckOutcome.Available, release, null);
        var file = release.MsiFor(msiCulture!);
        if (file is null)
            return new UpdateSelection(
                UpdateCheckOutcome.Latest, release, null);
        return new UpdateSelection(
            UpdateCheckOutcome.Available, release, file);
    }
}
