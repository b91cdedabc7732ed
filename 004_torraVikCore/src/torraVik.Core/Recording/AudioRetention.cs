using torraVik.Core.Storage;

namespace torraVik.Core.Recording;

/// <summary>Сохранять ли звук звонка: по явному выбору запуска или по настройке хранилища.</summary>
public sealed record AudioRetention(bool StoreAudio)
{
    /// <summary>Звук сохраняется.</summary>
    public static AudioRetention Stored { get; } = new(true);

    /// <summary>Звук не сохраняется.</summary>
    public static AudioRetention NotStored { get; } = new(false);

    /// <summary>Явный запрет или явное сохранение важнее настройки <see cref="StoreSettings.SaveAudio"/>.</summary>
    public static AudioRetention Choose(bool forceStore, bool forceNotStore, StoreSettings settings) =>
        forceNotStore ? NotStored : forceStore || settings.SaveAudio ? Stored : NotStored;
}
