/*
 * Commits an inline rename of the call session's title and builds the card row used to name a
 * newly detected voice. A rename is validated first and then saved through the session store. The
 * title the store returns is written into the cached session, the header label and the Changed
 * event, while store failures become a message in the rename editor. The new-voice row is built in
 * code, with bindings to Name, Initials, ColorSlot, Label and CanListen on its binding context,
 * and its entry and buttons route to the page's new-voice handlers.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using torraVik.Core.Storage;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

public partial class CallViewPage : ContentPage
{
    /// <summary>
    /// Returns early unless a store and a session are loaded and the rename editor is showing, so a
    /// late Completed event after the editor closes does nothing.
    /// </summary>
    private async void OnRenameEditorCompleted(object? sender, EventArgs e)
    {
        var store = _store.Store;
        if (store == null || _session is null || !RenameEditor.IsVisible)
            return;
        var culture = CultureInfo.CurrentUICulture;
        var raw = RenameBox.Text;
        // An invalid title shows a localized validation message and leaves the editor open, and no
        // store call is made.
        if (!TranscriptEditRules.TryNormalizeSessionTitle(raw, out var title, out _, out var problem))
        {
            ShowRenameError(EditMessages.Validation(problem, EditTarget.SessionTitle, canRevert: false, culture)
                            ?? string.Empty);
            return;
        }

        // Disabling the editor while the save is pending blocks a second submit; the finally block
        // re-enables it on every path.
        RenameEditor.IsEnabled = false;
        try
        {
            var stored = await store
                .RenameSessionAsync(_sessionId, title!, CancellationToken.None);
            // The value returned by the store, not the typed text, goes into the session, so the
            // header shows what was actually saved.
            _session = _session with { Summary = _session.Summary with { Title = stored } };
            _title = CallCardText.TitleOf(_session.Summary, culture);
            TitleLabel.Text = _title;
            SetRenameEditing(false);
            Changed?.Invoke(_sessionId);
        }
        catch (SessionStoreException ex) when (ex.Code == StoreErrorCode.SessionNotFound)
        {
            // A missing session means it no longer exists in the store, so the page leaves as if
            // it were already gone instead of showing an error.
            _logger.LogWarning("Протокол сессии #{SessionId}: название не сохранено ({Code})",
                _sessionId, ex.Code);
            await LeaveAsync(CallDeleteResult.AlreadyGone);
        }
        catch (SessionStoreException ex)
        {
            _logger.LogWarning("Протокол сессии #{SessionId}: название не сохранено ({Code})",
                _sessionId, ex.Code);
            ShowRenameError(EditMessages.StoreError(ex.Code, culture));
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its details and shown as an unexpected store
            // error, so this async void handler does not let it escape.
            _logger.LogError(ex, "Протокол сессии #{SessionId}: название не сохранено", _sessionId);
            ShowRenameError(EditMessages.StoreError(StoreErrorCode.Unexpected, culture));
        }
        finally
        {
            RenameEditor.IsEnabled = true;
        }
    }

    /// <summary>
    /// Looks in the page's resources first, then the application's, and returns null if the key is
    /// missing or not a Style.
    /// </summary>
    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value)
            || Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value as Style;
        return null;
    }

    /// <summary>
    /// Top row holds the avatar, the name entry and the save button; the bottom row puts the listen
    /// and same-as actions under the entry.
    /// </summary>
    private Border CreateNewVoiceRow()
    {
        var card = new Border
        {
            Style = FindStyle("CardBorder"),
            Padding = new Thickness(10, 6),
            Margin = new Thickness(0, 4),
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };

        var avatar = new Border
        {
            Style = FindStyle("AvatarBorder"),
            VerticalOptions = LayoutOptions.Center,
        };
        // ColorSlot drives both the avatar fill and the initials ink, so the two always come from
        // the same slot.
        avatar.SetBinding(SpeakerColor.FillProperty, new Binding("ColorSlot"));
        var initials = new Label();
        initials.SetBinding(Label.TextProperty, new Binding("Initials"));
        initials.Style = FindStyle("AvatarInitialsLabel");
        initials.SetBinding(SpeakerColor.InkProperty, new Binding("ColorSlot"));
        avatar.Content = initials;
        grid.Add(avatar);

        var name = new Entry();
        // TwoWay, so text typed here is written back to the bound Name.
        name.SetBinding(Entry.TextProperty, new Binding("Name", BindingMode.TwoWay));
        name.VerticalOptions = LayoutOptions.Center;
        name.ReturnType = ReturnType.Done;
        name.Placeholder = AppResources.Speakers_NamePlaceholder;
        name.SetBinding(SemanticProperties.DescriptionProperty, new Binding("Label"));
        // Pressing Done and tapping the save button both commit, through separate handlers.
        name.Completed += OnNewVoiceCompleted;
        grid.Add(name, 1);

        var save = new Button
        {
            Style = FindStyle("AccentButton"),
            Text = "✓",
        };
        SemanticProperties.SetDescription(save, AppResources.A11y_SaveSpeakerName);
        save.Clicked += OnNewVoiceSaveClicked;
        grid.Add(save, 2);

        var actions = new HorizontalStackLayout { Spacing = 4 };

        var listen = new Button
        {
            Style = FindStyle("FlatButton"),
            Text = AppResources.Speakers_NewVoiceListen,
        };
        // Listen is enabled only while CanListen is true.
        listen.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanListen"));
        listen.Clicked += OnNewVoiceListenClicked;
        actions.Children.Add(listen);

        var sameAs = new Button
        {
            Style = FindStyle("FlatButton"),
            Text = AppResources.Speakers_NewVoiceSameAs,
        };
        sameAs.Clicked += OnNewVoiceSameAsClicked;
        actions.Children.Add(sameAs);

        grid.Add(actions, 1, 1);
        // Placed at column 1, row 1 and spanning two columns, the actions sit under both the entry
        // and the save button.
        Grid.SetColumnSpan(actions, 2);

        card.Content = grid;
        return card;
    }
}
