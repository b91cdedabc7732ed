/*
 * Builds in code the bordered row shown while a transcript line is being edited: a speaker label,
 * a timecode beside a growing text editor, an error label, and save, cancel and revert buttons.
 * Styles come from FindStaticResource, which checks the page's resources before the application's
 * and throws when a key is in neither. Bindings resolve against the row's binding context, with
 * the editor text and error read through its Edit property, and clicks and the editor's Loaded
 * event go to the page's handlers.
 */
namespace torraVik.WinApp.Pages;

using System.Collections.Generic;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Resources.Strings;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

/// <summary>
/// Windows call view page. The edit row template shows the speaker,
/// the timecode beside an editor for the line's text, an error label
/// and the save, cancel and revert actions.
/// </summary>
public partial class CallViewPage : ContentPage
{
    private Border CreateEditRow()
    {
        var row = new Border();
        row.SetValue(VisualElement.StyleProperty, FindStaticResource("EditRowBorder"));

        var stack = new VerticalStackLayout
        {
            Spacing = 6d,
        };

        var speakerLabel = new Label();
        speakerLabel.SetBinding(Label.TextProperty, new Binding("Speaker"));
        speakerLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("ParticipantNameLabel"));
        speakerLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSpeaker"));
        speakerLabel.SetBinding(SpeakerColor.TextProperty, new Binding("ColorSlot"));
        stack.Children.Add(speakerLabel);

        // The first column is fixed at 64 units for the timecode, and the star column gives the
        // editor all remaining width.
        var editGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(64d, GridUnitType.Absolute)),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8d,
        };

        var timecodeLabel = new Label();
        timecodeLabel.SetBinding(Label.TextProperty, new Binding("Timecode"));
        timecodeLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("TimecodeLabel"));
        // The timecode has no column set, so it sits in column 0, and Start keeps it at the top as
        // the editor grows taller.
        timecodeLabel.VerticalOptions = LayoutOptions.Start;
        editGrid.Children.Add(timecodeLabel);

        var editor = new Editor();
        Grid.SetColumn(editor, 1);
        editor.AutomationId = "CallView.EditBox";
        // TwoWay makes typing write back into Edit.Text, which is what save reads through the
        // binding context.
        editor.SetBinding(Editor.TextProperty, new Binding("Edit.Text", BindingMode.TwoWay));
        // The editor grows as text is added, and the 64-unit minimum keeps it usable when empty.
        editor.AutoSize = EditorAutoSizeOption.TextChanges;
        editor.MinimumHeightRequest = 64d;
        editor.Loaded += OnEditorLoaded;
        editGrid.Children.Add(editor);
        stack.Children.Add(editGrid);

        var errorLabel = new Label
        {
            AutomationId = "CallView.EditError",
        };
        errorLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("DangerLabel"));
        errorLabel.SetBinding(Label.TextProperty, new Binding("Edit.Error"));
        errorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Edit.HasError"));
        stack.Children.Add(errorLabel);

        // Wrapping lets the buttons move onto a new line when the row is too narrow.
        var actions = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start,
        };

        var saveButton = new Button
        {
            AutomationId = "CallView.EditSave",
        };
        saveButton.SetValue(VisualElement.StyleProperty, FindStaticResource("AccentButton"));
        // The right margin spaces each button from the next; revert, placed last, has none.
        saveButton.Margin = new Thickness(0d, 0d, 8d, 0d);
        saveButton.Text = AppResources.Common_Save;
        saveButton.Clicked += OnEditSaveClicked;
        actions.Children.Add(saveButton);

        var cancelButton = new Button
        {
            AutomationId = "CallView.EditCancel",
            Margin = new Thickness(0d, 0d, 8d, 0d),
            Text = AppResources.Common_Cancel,
        };
        cancelButton.Clicked += OnEditCancelClicked;
        actions.Children.Add(cancelButton);

        var revertButton = new Button
        {
            AutomationId = "CallView.EditRevert",
            Text = AppResources.Edit_Revert,
        };
        // Revert appears only while CanRevert is true.
        revertButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanRevert"));
        revertButton.Clicked += OnEditRevertClicked;
        actions.Children.Add(revertButton);
        stack.Children.Add(actions);

        row.Content = stack;
        return row;
    }

    /// <summary>
    /// If Application.Current is null, the conditional call yields null, the comparison with true
    /// fails, and the lookup falls through to the exception.
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
        {
            return value;
        }

        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
