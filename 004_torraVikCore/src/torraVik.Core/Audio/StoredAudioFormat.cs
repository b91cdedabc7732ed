namespace torraVik.Core.Audio;

/// <summary>Сохранённый звук созвона: по одному файлу Ogg Opus на канал в каталоге сессии.</summary>
internal static class StoredAudioFormat
{
    /// <summary>Имя файла канала <paramref name="channel"/>; дамп WAV того же канала носит то же имя с расширением .wav.</summary>
    public static string FileName(AudioChannelKind channel) => channel switch
    {
        AudioChannelKind.Microphone => "mic.opus",
        AudioChannelKind.Loopback => "loopback.opus",
        _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "Неизвестный канал звука."),
    };
}
