/*
 * Two list-item records wrap a speaker view and a voice-library card and expose their name,
 * initials and colour slot for binding. ParticipantItem.From builds a localized menu description.
 * NewVoiceItem carries an editable Name that stays outside equality.
 */
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Pages;

/// <summary>Пункт списка участников.</summary>
public sealed record ParticipantItem(SpeakerView View, string MenuDescription, bool CanListen = false)
{
    public string Name => View.Name;
    public string Initials => View.Initials;
    public int ColorSlot => View.ColorSlot;
    /// <summary>
    /// True only for a microphone-channel speaker whose role is not already Me; a microphone
    /// speaker in the Me role yields false.
    /// </summary>
    public bool CanAssignMe => View.Channel == Core.Audio.AudioChannelKind.Microphone
                               && View.Role != Core.Transcription.SpeakerRole.Me;

    public static ParticipantItem From(SpeakerView view, System.Globalization.CultureInfo culture, bool canListen = false)
        => new(view, UiText.Format("A11y_SpeakerActions", culture, view.Name), canListen);
}

/// <summary>Пункт выбора голоса из библиотеки.</summary>
public sealed record NewVoiceItem(NewVoiceCard Card, bool CanListen)
{
    public string Label => Card.Label;
    public string Initials => SpeakerNames.Initials(Card.Label);
    public int ColorSlot => Card.ColorSlot;
    public string Name { get; set; } = string.Empty;

    /// <summary>Редактируемое имя в равенство не входит.</summary>
    public bool Equals(NewVoiceItem? other)
        => other is not null && Card == other.Card && CanListen == other.CanListen;

    /// <summary>
    /// Hashes the same two members that Equals compares, so items that are equal but have different
    /// typed names still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Card, CanListen);
}
