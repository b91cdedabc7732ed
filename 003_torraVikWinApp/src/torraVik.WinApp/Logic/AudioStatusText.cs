using torraVik.Core.Audio;
using torraVik.Core.Playback;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Logic;

public sealed record AudioStatusView(
    string? Summary, string? Unavailable, IReadOnlyList<string> Notes, bool PlayerVisible);

/// <summary>
/// Turns what is knowable about a call's audio into the text a reader sees.
///
/// <para>
/// The one principle: when the window can know something about what was saved, it must say it
/// instead of giving up.
/// </para>
///
/// <para>
/// Static and pure so every availability becomes a decided state and not a developer judgment
/// or an empty panel.
/// </para>
/// </summary>
public static class AudioStatusText
{
    public static AudioStatusView Build(
        CallAudioInfo info, StoredSession session, System.Globalization.CultureInfo culture,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(culture);

        if (info.Availability == CallAudioAvailability.Available)
        {
            return new AudioStatusView(
                UiText.Format("CallView_AudioSummary", culture,
                    ChannelsText(info.Tracks, culture), Size(info.Bytes, culture)),
                Unavailable: null,
                Notes: Notes(info, culture),
                PlayerVisible: true);
        }

        var unavailable = info.Availability switch
        {
            // Decided rather than waiting to be discovered.
            CallAudioAvailability.Failed => UiText.Get("CallView_AudioUnsupported", culture),
            CallAudioAvailability.Deleted => Deleted(info.DeletedAt ?? session.AudioDeletedAt, culture, timeProvider ?? TimeProvider.System),
            CallAudioAvailability.Recording => UiText.Get("CallView_AudioRecording", culture),
            CallAudioAvailability.Missing => UiText.Get("CallView_AudioMissing", culture),
            CallAudioAvailability.NoAudio => UiText.Get("CallView_AudioNotStored", culture),
            _ => UiText.Get("CallView_AudioUnreadable", culture),
        };

        return new AudioStatusView(
            Summary: null,
            Unavailable: unavailable,
            Notes: Array.Empty<string>(),
            PlayerVisible: false);
    }

    /// <summary>
    /// MB for a byte count, the unit the rest of this screen states. One decimal because a call
    /// recording's size changes between a few kilobytes and a few megabytes.
    /// </summary>
    public static string Size(long bytes, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        return UiText.Format("Common_SizeMegabytes", culture,
            (Math.Max(bytes, 0L) / 1_048_576d).ToString("F1", culture));
    }

    internal static string ChannelsText(
        IReadOnlyList<CallAudioTrack> tracks, System.Globalization.CultureInfo culture) =>
        tracks.Count switch
        {
            0 => string.Empty,
            1 => UiText.Get(tracks[0].Channel == AudioChannelKind.Microphone
                ? "CallView_ChannelName_Microphone" : "CallView_ChannelName_Loopback", culture),
            _ => UiText.Plural(tracks.Count, "CallView_AudioChannels_One",
                "CallView_AudioChannels_Few", "CallView_AudioChannels_Many", culture),
        };

    private static List<string> Notes(CallAudioInfo info, System.Globalization.CultureInfo culture)
    {
        var notes = new List<string>();

        foreach (var channel in info.MissingChannels.Distinct())
        {
            notes.Add(UiText.Format("CallView_AudioChannelMissing", culture,
                ChannelOf(channel, culture)));
        }

        if (info.Tracks.Any(static track => !track.Complete))
        {
            notes.Add(UiText.Get("CallView_AudioIncomplete", culture));
        }

        foreach (var track in info.Tracks.Where(static track => track.FailedAt is not null))
        {
            notes.Add(UiText.Format("CallView_AudioChannelFailed", culture,
                ChannelOf(track.Channel, culture),
                TimeText.Timecode(track.FailedAt!.Value)));
        }

        return notes;
    }

    private static string ChannelOf(AudioChannelKind channel, System.Globalization.CultureInfo culture) =>
        UiText.Get(channel == AudioChannelKind.Microphone
            ? "CallView_ChannelOf_Microphone" : "CallView_ChannelOf_Loopback", culture);

    private static string Deleted(
        DateTimeOffset? deletedAt, System.Globalization.CultureInfo culture, TimeProvider timeProvider)
    {
        if (deletedAt is null)
        {
            return UiText.Get("CallView_AudioDeletedNoDate", culture);
        }

        var date = deletedAt.Value.DateTime;
        var pattern = date.Year == timeProvider.GetLocalNow().Year ? "Common_DateDayMonth" : "Common_DateDayMonthYear";
        return UiText.Format("CallView_AudioDeleted", culture, UiText.Format(pattern, culture, date));
    }
}
