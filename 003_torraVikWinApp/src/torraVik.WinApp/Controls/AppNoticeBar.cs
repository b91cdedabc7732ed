/*
 * Shows the current app-wide notice in a strip with Open and Close buttons, following one
 * AppNotices source between Attach and Detach. Attach drops any earlier source, records a session
 * to suppress, sets AutomationIds, subscribes to Changed and renders the current notice at once.
 * Show hides the strip when there is no notice or the notice belongs to the suppressed session,
 * and otherwise fills in the text and the optional title. Open dismisses the notice and then
 * raises OpenRequested with its session id, while Close only dismisses. Until Detach runs, the
 * source's Changed event keeps this bar subscribed.
 */
using System;
using Microsoft.Maui.Controls;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Controls;

/// <summary>
/// A single app-wide notice (<see cref="AppNotices"/>) with an action that opens the session.
/// Attach it with a page-specific AutomationId prefix so no two pages share an AutomationId.
/// </summary>
public sealed class AppNoticeBar : ContentView
{
    private readonly Border _root;
    private readonly Label _text;
    private readonly Label _title;
    private readonly Button _open;
    private readonly Button _close;

    private AppNotices _notices;
    /// <summary>
    /// A null value suppresses nothing, because a notice's session id never compares equal to null.
    /// </summary>
    private long? _hiddenFor;

    public AppNoticeBar()
    {
        _root = new Border { IsVisible = false, Padding = new Thickness(16, 6) };
        _text = new Label();
        _title = new Label { MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation };
        _open = new Button { Text = AppResources.Notice_Open };
        _close = new Button { Text = AppResources.Common_Close };
        // The strip uses the soft accent, the session title stays muted.
        _root.SetDynamicResource(VisualElement.StyleProperty, "SoftAccentBorder");
        _title.SetDynamicResource(VisualElement.StyleProperty, "MutedLabel");
        _open.SetDynamicResource(VisualElement.StyleProperty, "FlatButton");
        _close.SetDynamicResource(VisualElement.StyleProperty, "FlatButton");
        _open.Clicked += OnOpenClicked;
        _close.Clicked += OnCloseClicked;
        var grid = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            ],
        };
        grid.Add(new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Spacing = 2,
            Children = { _text, _title },
        }, 0, 0);
        grid.Add(_open, 1, 0);
        grid.Add(_close, 2, 0);
        _root.Content = grid;
        Content = _root;
    }

    public event Action<long> OpenRequested;

    /// <summary>
    /// <paramref name="hideFor"/> hides the bar while the notice belongs to the session being seen
    /// (transcript detail): the feed is visible right there.
    /// </summary>
    public void Attach(AppNotices notices, string idPrefix, long? hideFor = null)
    {
        ArgumentNullException.ThrowIfNull(notices);
        ArgumentException.ThrowIfNullOrWhiteSpace(idPrefix);
        // Detaching first means a second Attach never leaves two Changed handlers, or a handler on
        // the old source.
        Detach();
        _notices = notices;
        _hiddenFor = hideFor;
        // The ??= operator sets the ids only on the first Attach, so a later Attach with another
        // prefix keeps the first ids.
        _root.AutomationId ??= $"{idPrefix}.AppNotice";
        _open.AutomationId ??= $"{idPrefix}.AppNoticeOpen";
        _close.AutomationId ??= $"{idPrefix}.AppNoticeClose";
        notices.Changed += OnChanged;
        // Renders straight away instead of waiting for the next Changed event.
        Show(notices.Current);
    }

    public void Detach()
    {
        if (_notices != null)
        {
            _notices.Changed -= OnChanged;
            _notices = null;
        }
        _root.IsVisible = false;
    }

    private void OnChanged(AppNotice notice)
    {
        Show(notice);
    }

    private void Show(AppNotice notice)
    {
        // With hideFor 42, a notice for session 42 hides the strip, while one for session 7 shows
        // it.
        if (notice == null || notice.SessionId == _hiddenFor)
        {
            _root.IsVisible = false;
            return;
        }
        _text.Text = notice.Text;
        _title.Text = notice.Title;
        // An empty or null title hides the second line, so the strip shows only the text.
        _title.IsVisible = !string.IsNullOrEmpty(notice.Title);
        _root.IsVisible = true;
    }

    private void OnOpenClicked(object sender, EventArgs e)
    {
        // Reads the notice current at click time, which is null after Detach or once nothing is
        // pending.
        var notice = _notices?.Current;
        if (notice == null)
        {
            return;
        }
        // The notice was captured before Dismiss, so its session id is still at hand for the
        // event.
        _notices.Dismiss();
        OpenRequested?.Invoke(notice.SessionId);
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        // Does nothing while detached.
        _notices?.Dismiss();
    }
}
