using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>
/// Без определения диаризации роль можно присвоить по каналу: микрофон — это
/// хозяин, loopback — собеседник. Этого достаточно для пары «один здесь, один
/// на том конце». Если у микрофона окажется второй голос, включается настоящая
/// диаризация, а этот порядок становится запасным.
/// </summary>
public static class SpeakerRoles
{
    public static SpeakerRole ForChannel(AudioChannelKind channel, bool multipleMicSpeakers = false) => channel switch
    {
        AudioChannelKind.Microphone => multipleMicSpeakers ? SpeakerRole.Microphone : SpeakerRole.Me,
        AudioChannelKind.Loopback => SpeakerRole.Remote,
        _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "Неизвестный канал.")
    };
}
