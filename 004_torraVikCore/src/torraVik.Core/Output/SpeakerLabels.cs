using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.Core.Output;

/// <summary>Человекочитаемые подписи ролей говорящих и переименований кластеров.</summary>
public static class SpeakerLabels
{
    /// <summary>Подпись сообщений микрофона: <see cref="SpeakerRole.Me"/>.</summary>
    public const string Me = "Я";

    /// <summary>Подпись сообщений loopback <see cref="SpeakerRole.Remote"/> без номера кластера.</summary>
    public const string Remote = "Собеседник";

    /// <summary>Префикс подписи нумерованного <see cref="SpeakerRole.Remote"/>-кластера: подпись — префикс и 1-базовый номер.</summary>
    public const string RemotePrefix = "Собеседник ";

    /// <summary>Подпись микрофонных сообщений <see cref="SpeakerRole.Microphone"/> без номера кластера.</summary>
    public const string Microphone = "У микрофона";

    /// <summary>Префикс подписи нумерованного <see cref="SpeakerRole.Microphone"/>-кластера.</summary>
    public const string MicrophonePrefix = "У микрофона ";

    /// <summary>Подпись микрофонного кластера: микрофон — общая подпись с номером.</summary>
    public static string ForMicrophoneCluster(int cluster) => $"{MicrophonePrefix}{cluster + 1}";

    /// <summary>Базовая подпись роли говорящего без учета переименований и номера кластера.</summary>
    public static string For(SpeakerRole role) => role switch
    {
        SpeakerRole.Me => Me,
        SpeakerRole.Remote => Remote,
        SpeakerRole.Microphone => Microphone,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Неизвестная роль."),
    };

    /// <summary>
    /// Базовая подпись роли с учетом кластеризации: удаленные говорящие нумеруются сквозным 1-базовым
    /// номером, микрофон получает общую подпись <see cref="Microphone"/> или, при нескольких кластерах,
    /// нумерованную <see cref="MicrophonePrefix"/>; кластер, не охваченный снимком раскладки, сохраняет
    /// тот же вид без числа.
    /// </summary>
    public static string For(SpeakerRole role, int? cluster = null) => role switch
    {
        SpeakerRole.Me => Me,
        SpeakerRole.Microphone => cluster is >= 0 and var microphone ? ForMicrophoneCluster(microphone) : Microphone,
        _ => cluster is >= 0 and var remote ? $"{RemotePrefix}{remote + 1}" : Remote,
    };

    /// <summary>
    /// Итоговая подпись сообщения: переименование кластера с диагностикой приоритетнее базовой подписи.
    /// Пустое имя переименования считается его отсутствием.
    /// </summary>
    public static string Format(SpeakerRole role, int? cluster = null, string? displayName = null)
    {
        if (!string.IsNullOrEmpty(displayName))
        {
            return displayName;
        }

        return For(role, cluster);
    }

    /// <summary>
    /// Канонический lossless-маппинг канала транскриптов в роль говорящего. С
    /// <paramref name="multipleMicSpeakers"/> микрофонные сообщения несут общую подпись
    /// <see cref="SpeakerRole.Microphone"/>, а раскладка кластеров передается как <c>speakers</c>.
    /// </summary>
    public static SpeakerRole ForChannel(AudioChannelKind channel, bool multipleMicSpeakers = false)
        => SpeakerRoles.ForChannel(channel, multipleMicSpeakers);
}
