using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Ableitung für die Re-Transkriptions-Dialog-Sektion ("Benutzer hat Audiodateien bereitgestellt", nicht
/// "Feld ausblenden"). Rein. Die Storage-Verfügbarkeit wird nie fälschlich als verfügbar
/// gemeldet; bei Fehlen wird die externe-Audio-Datei-Auswahl angeboten.
/// </summary>
public static class RetranscribeDialogLogic
{
    /// <summary>Akzeptierte Dateiendungen fuer extern angehaengte Audio-Quellen.</summary>
    private static readonly HashSet<string> ValidExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".opus", ".ogg", ".mp3", ".flac", ".m4a",
    };

    /// <summary>Prüft ob der Pfad eine gültige Audio-Dateiendung hat.</summary>
    public static bool IsValidAudioExtension(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        ValidExtensions.Contains(Path.GetExtension(path));

    /// <summary>True im externen-Audio-Modus (keine lokale Aufnahme verfügbar).</summary>
    public static bool IsExternalAudioMode(SessionAudioAvailability availability)
    {
        ArgumentNullException.ThrowIfNull(availability);
        // External mode when no local audio components are available (not stored AND neither loopback nor microphone)
        return !availability.HasStoredAudio || (!availability.IsLoopbackAvailable && !availability.IsMicrophoneAvailable);
    }

    /// <summary>Wählt die Klartext der Dialog-Sektion aus der Verfügbarkeit und dem aktuellen Kulturzustand.</summary>
    public static RetranscribeDialogView CreateView(SessionAudioAvailability availability, System.Globalization.CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(availability);
        var isExternal = IsExternalAudioMode(availability);

        // In external mode all three flags are false. The default channel then falls through to
        // Both.
        var canSelectBoth = !isExternal && availability.IsLoopbackAvailable && availability.IsMicrophoneAvailable;
        var canSelectLoopback = !isExternal && availability.IsLoopbackAvailable;
        var canSelectMicrophone = !isExternal && availability.IsMicrophoneAvailable;

        // Preference order is Both, then Loopback, then Microphone. With only loopback available
        // the default is Loopback.
        var defaultTargetChannel = canSelectBoth
            ? RetranscriptionTargetChannel.Both
            : canSelectLoopback
                ? RetranscriptionTargetChannel.Loopback
                : canSelectMicrophone
                    ? RetranscriptionTargetChannel.Microphone
                    : RetranscriptionTargetChannel.Both; // external mode default

        var warningText = UiText.Get("Retranscribe_Warning", culture);
        // The notice is null outside external mode, so the view has nothing to show there.
        var missingAudioNoticeText = isExternal ? UiText.Get("Retranscribe_MissingAudioNotice", culture) : null;

        // CanConfirm starts false in external mode because no file has been chosen yet. The
        // CanConfirm method enables it once a valid path exists.
        return new RetranscribeDialogView(
            canSelectBoth,
            canSelectLoopback,
            canSelectMicrophone,
            defaultTargetChannel,
            warningText,
            AutoDiarizeDefault: true, // always true on this path per Anhang A.4
            isExternal,
            missingAudioNoticeText,
            CanConfirm: !isExternal);
    }

    /// <summary>True wenn die Auswahl vollständig und zulässig ist (Bestätigung aktiv).</summary>
    public static bool CanConfirm(
        SessionAudioAvailability availability,
        RetranscriptionTargetChannel targetChannel,
        string? externalAudioPath)
    {
        ArgumentNullException.ThrowIfNull(availability);

        // In external mode the channel selection is ignored. Only the path counts: it must be
        // non-blank and end in one of the listed extensions, compared case-insensitively. So
        // "talk.MP3" passes and "talk.aac" does not.
        if (IsExternalAudioMode(availability))
            return !string.IsNullOrWhiteSpace(externalAudioPath) && IsValidAudioExtension(externalAudioPath);

        // Enum values not listed here are never confirmable.
        return targetChannel switch
        {
            RetranscriptionTargetChannel.Both => availability.IsLoopbackAvailable && availability.IsMicrophoneAvailable,
            RetranscriptionTargetChannel.Loopback => availability.IsLoopbackAvailable,
            RetranscriptionTargetChannel.Microphone => availability.IsMicrophoneAvailable,
            _ => false,
        };
    }

    /// <summary>Baut die serialisierbaren Re-Transkriptions-Optionen aus der Dialog-Auswahl.</summary>
    public static RetranscriptionOptions BuildOptions(
        SessionAudioAvailability availability,
        RetranscriptionTargetChannel targetChannel,
        bool autoDiarize,
        string? externalAudioPath)
    {
        ArgumentNullException.ThrowIfNull(availability);
        // The external path is passed on only in external mode. Otherwise it is dropped even if
        // one was supplied.
        return IsExternalAudioMode(availability)
            ? new(targetChannel, autoDiarize, externalAudioPath, null, null)
            : new(targetChannel, autoDiarize, null, null, null);
    }
}
