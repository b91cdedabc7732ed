/*
 * Shows a popup listing voice speaker choices as radio buttons and returns the chosen entry's
 * index, or -1 on cancel. The constructor builds the buttons and records which index is current.
 * Checking a button updates the selection, and confirm is enabled only when that selection differs
 * from the current index.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SecondVoiceSpeakerPopup : Popup<int>
{
    private readonly int _current;
    /// <summary>
    /// -1 means nothing is selected, and it stays so when no choice has IsCurrent set.
    /// </summary>
    private int _selected = -1;

    public SecondVoiceSpeakerPopup(IReadOnlyList<VoiceSpeakerChoice> choices, double? maxHeight = null)
    {
        ArgumentNullException.ThrowIfNull(choices);
        InitializeComponent();
        DialogBody.Limit(BodyScroll, maxHeight);
        _current = -1;

        // New buttons are inserted at 0, 1, 2 and so on, so they keep list order ahead of anything
        // the layout already holds.
        int insertIndex = 0;
        for (int index = 0; index < choices.Count; index++)
        {
            VoiceSpeakerChoice choice = choices[index];
            RadioButton radio;
            // An entry with neither a speaker id nor the new-speaker flag reuses the predefined
            // undetermined radio, so several such entries leave it holding the last one's index.
            if (choice.SpeakerId == null && !choice.IsNewSpeaker)
            {
                radio = UndeterminedRadio;
                radio.Value = index;
                radio.IsChecked = choice.IsCurrent;
            }
            else
            {
                radio = new RadioButton
                {
                    Content = choice.Name,
                    Value = index,
                    IsChecked = choice.IsCurrent
                };
                if (choice.IsNewSpeaker)
                    radio.AutomationId = "VoiceSpeaker.NewMicSpeaker";
                else if (choice.SpeakerId is long speakerId)
                    radio.AutomationId = $"VoiceSpeaker.Speaker_{speakerId}";
                radio.SetDynamicResource(NavigableElement.StyleProperty, "ListRadioButton");
                radio.CheckedChanged += OnChoiceChecked;
                ChoicesLayout.Insert(insertIndex++, radio);
            }
            if (choice.IsCurrent)
            {
                _current = index;
                _selected = index;
            }
        }
    }

    private void OnChoiceChecked(object? sender, CheckedChangedEventArgs e)
    {
        // Unchecking raises the event with false, so only the newly checked button changes the
        // selection.
        if (e.Value && sender is RadioButton { Value: int index })
        {
            _selected = index;
            ConfirmButton.IsEnabled = index != _current;
        }
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        // Confirm does nothing while the selection is unset or equals the current entry.
        if (_selected >= 0 && _selected != _current)
            await CloseAsync(_selected);
    }

    private async void OnCancelClicked(object? sender, EventArgs e) => await CloseAsync(-1);
}
