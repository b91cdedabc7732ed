namespace torraVik.Core.Storage;

/// <summary> Настройки хранилища. </summary>
public sealed record StoreSettings
{
    /// <summary> Сохранять звук новых сессий. </summary>
    public bool SaveAudio { get; init; } = true;

    /// <summary> Значение <see cref="SaveAudio"/> не выбиралось явно и взято по умолчанию. </summary>
    public bool SaveAudioIsDefault { get; init; } = true;
}
