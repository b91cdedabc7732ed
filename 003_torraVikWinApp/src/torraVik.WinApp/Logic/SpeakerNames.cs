using System.Globalization;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>Подписи и цвета говорящих: имя, если задано, иначе название по роли и номеру кластера.</summary>
public static class SpeakerNames
{
    // Палитра: 0 — «Я», −1 — собеседники без номера, 1–16 — собеседники по кластерам,
    // 17–32 — голоса у микрофона (17 — без номера).
    private const int RemoteSlots = 16;
    private const int MicrophoneFirstSlot = 17;

    /// <summary>Подпись говорящего: заданное имя или «Я», «Собеседник 2», «У микрофона 1»…</summary>
    public static string For(SpeakerRole role, int? cluster, string? name, CultureInfo culture)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name.Trim();
        }

        return role switch
        {
            SpeakerRole.Me => UiText.Get("Common_SpeakerMe", culture),
            SpeakerRole.Microphone => cluster is { } micCluster
                ? UiText.Format("Common_SpeakerAtMicNumbered", culture, micCluster + 1)
                : UiText.Get("Common_SpeakerAtMic", culture),
            _ => cluster is { } remoteCluster
                ? UiText.Format("Common_SpeakerNumbered", culture, remoteCluster + 1)
                : UiText.Get("Common_SpeakerOthers", culture),
        };
    }

    /// <summary>Цвет говорящего в палитре по роли и кластеру.</summary>
    public static int ColorSlot(SpeakerRole role, int? cluster) => role switch
    {
        SpeakerRole.Me => 0,
        SpeakerRole.Microphone => MicrophoneFirstSlot + (cluster is { } micCluster ? Math.Abs(micCluster) % RemoteSlots : 0),
        _ => cluster is { } remoteCluster ? 1 + Math.Abs(remoteCluster) % RemoteSlots : -1,
    };

    /// <summary>Цвет сохранённого говорящего.</summary>
    public static int ColorSlot(StoredSpeaker speaker)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        return ColorSlot(speaker.Role, speaker.Cluster);
    }

    /// <summary>До двух букв для кружка: первые буквы двух первых слов («Анна Петрова» — «АП»).</summary>
    public static string Initials(string label, CultureInfo? culture = null)
    {
        var words = (label ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var letters = words.Take(2)
            .Select(word => word.FirstOrDefault(char.IsLetterOrDigit))
            .Where(letter => letter != default)
            .Select(letter => char.ToUpper(letter, culture ?? CultureInfo.CurrentCulture));
        return string.Concat(letters);
    }
}
