using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using torraVik.WinApp.Logic;
using torraVik.WinApp.WinUI;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Pages;

// Следование ленты за новыми репликами вынесено отдельно от страницы.
// Страница остаётся только сборкой UI.
internal sealed class LogListFollower
{
    // Предел повторов догонки низа после пересчёта высоты ленты.
    private const int MaxFollowRetries = 8;

    // Сразу после собственного скачка к низу события прокрутки не считаются
    // прокруткой пользователя.
    private static readonly TimeSpan IgnoreScrolledAfterJump = TimeSpan.FromMilliseconds(500);

    private readonly CollectionView _list;
    private readonly Button _jumpButton;
    private readonly ILogger _logger;
    private readonly AnnouncementThrottle _announce;

    // Решение, следовать ли за низом и показывать ли кнопку «вниз».
    private readonly ScrollFollower _follower = new();

    private ListScrollWatcher? _watcher;
    private bool _attached;

    // Момент последнего скачка к низу (Stopwatch.GetTimestamp).
    private long _jumpedAt;

    // Повторы в ответ на пересчёт высоты после ScrollToEnd, до MaxFollowRetries.
    private int _followRetries;

    // Подписки на обработчик списка включаются в Attach и снимаются в Detach.
    public LogListFollower(CollectionView list, Button jumpButton, IReadOnlyList<FeedGroup> initial, TimeProvider time, ILogger logger)
    {
        _list = list;
        _jumpButton = jumpButton;
        _logger = logger;
        _announce = new AnnouncementThrottle(time);

        // Страница отдаёт снимок, дальше лента живёт своим списком.
        Groups = new ObservableCollection<FeedGroup>(initial);
        list.ItemsSource = Groups;
    }

    public ObservableCollection<FeedGroup> Groups { get; }

    public void Attach()
    {
        // Repeated Attach would add the handlers twice.
        if (_attached)
        {
            return;
        }

        _attached = true;
        _list.HandlerChanging += OnHandlerChanging;
        _list.HandlerChanged += OnHandlerChanged;
        AttachWatcher();
    }

    public void Detach()
    {
        if (!_attached)
        {
            return;
        }

        _attached = false;
        _list.HandlerChanging -= OnHandlerChanging;
        _list.HandlerChanged -= OnHandlerChanged;
        DisposeWatcher();
    }

    public bool ApplyChanges(IReadOnlyList<FeedChange> changes)
    {
        var changed = false;
        foreach (var change in changes)
        {
            switch (change)
            {
                case FeedGroupAdded added:
                    Groups.Add(added.Group);
                    changed = true;
                    break;

                case FeedGroupReplaced replaced:
                    // An index past the end appends instead of throwing, so a replace of a group
                    // not yet shown still lands.
                    if (replaced.Group.Index < Groups.Count)
                    {
                        Groups[replaced.Group.Index] = replaced.Group;
                    }
                    else
                    {
                        Groups.Add(replaced.Group);
                    }

                    changed = true;
                    break;

                case FeedReset reset:
                    Groups.Clear();
                    foreach (var group in reset.Groups)
                    {
                        Groups.Add(group);
                    }

                    changed = true;
                    break;
            }
        }

        return changed;
    }

    public void OnFeedChanged(IReadOnlyList<FeedChange> changes)
    {
        // No change or an empty feed means no scroll and no announcement.
        if (!ApplyChanges(changes) || Groups.Count == 0)
        {
            return;
        }

        // The list only scrolls while the follower still follows the bottom; a user who scrolled
        // up stays put.
        if (_follower.OnItemAdded())
        {
            ScrollToLast();
        }

        var last = Groups[^1];
        // Only the last line of the last group is spoken, and the throttle drops announcements
        // that come too often.
        if (last.Lines.Count == 0 || !_announce.TryAnnounce())
        {
            return;
        }

        Microsoft.Maui.Accessibility.SemanticScreenReader.Announce(string.Format(
            CultureInfo.CurrentUICulture,
            Resources.Strings.AppResources.A11y_FeedUtterance,
            last.Speaker,
            last.Lines[^1].Text));
    }

    public void JumpToEnd()
    {
        if (Groups.Count == 0)
        {
            return;
        }

        // The delay lets the list lay out first. Detach may run before it elapses, hence the
        // _attached check inside.
        _list.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), () =>
        {
            if (!_attached)
            {
                return;
            }

            try
            {
                ScrollToLast();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    "Лента не прокручена к последней реплике ({ErrorType})",
                    exception.GetType().Name);
            }
        });
    }

    public void OnJumpClicked()
    {
        // The follower resumes following before the scroll, so the scroll events that follow keep
        // the button hidden.
        _follower.OnJumpRequested();
        _jumpButton.IsVisible = false;
        ScrollToLast();
    }

    private void ScrollToLast()
    {
        if (Groups.Count == 0)
        {
            return;
        }

        // Each jump restarts the 500 ms window and gives a fresh budget of MaxFollowRetries
        // chases.
        _jumpedAt = Stopwatch.GetTimestamp();
        _followRetries = 0;
        // "!= true" covers both a missing watcher (null) and a watcher that failed to scroll.
        if (_watcher?.ScrollToEnd() != true)
        {
            // Слежка не подключилась или не прокрутила: прокрутка средствами самого списка.
            _list.ScrollTo(Groups.Count - 1, -1, ScrollToPosition.End, false);
        }
    }

    private void FollowToEnd()
    {
        if (!_follower.Following || _followRetries >= MaxFollowRetries)
        {
            return;
        }

        _followRetries++;
        _watcher?.ScrollToEnd();
    }

    // Смена обработчика отвязывает слежку от старого платформенного представления.
    private void OnHandlerChanging(object? sender, HandlerChangingEventArgs e) => DisposeWatcher();

    // Событие из рантайма: исключение из него не уходит наружу, а журнал
    // показывает, что слежка не подключилась.
    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        try
        {
            AttachWatcher();
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Слушатель прокрутки ленты не подключён ({ErrorType})", exception.GetType().Name);
        }
    }

    private void AttachWatcher()
    {
        // Without a platform handler there is nothing to watch; OnHandlerChanged attaches later.
        if (_watcher is not null || _list.Handler is null)
        {
            return;
        }

        _watcher = ListScrollWatcher.TryAttach(_list, OnDistanceChanged, OnExtentChanged);
        if (_watcher is null)
        {
            _logger.LogWarning("Лента: слушатель прокрутки не подключён, следование за низом и «К последней реплике» недоступны");
        }
    }

    // Сразу после скачка к низу расстояние лишь подталкивает догонку; позже
    // оно решает, следовать ли за низом и показывать ли кнопку «вниз».
    private void OnDistanceChanged(double distanceFromBottomDip)
    {
        // Within 500 ms of our own jump, scroll events come from that jump, not the user, so they
        // never change follow state. A distance over 48 dip means the list grew and the bottom was
        // missed, so it is chased again.
        if (Stopwatch.GetElapsedTime(_jumpedAt) < IgnoreScrolledAfterJump)
        {
            if (distanceFromBottomDip > 48)
            {
                FollowToEnd();
            }
            return;
        }

        _follower.OnScrolled(distanceFromBottomDip);
        _jumpButton.IsVisible = _follower.ShowJumpButton;
    }

    // Высота ленты изменилась: сразу после скачка низ догоняется ещё раз.
    private void OnExtentChanged()
    {
        if (Stopwatch.GetElapsedTime(_jumpedAt) < IgnoreScrolledAfterJump)
        {
            FollowToEnd();
        }
    }

    private void DisposeWatcher()
    {
        var watcher = _watcher;
        // Cleared before Dispose so a throwing Dispose leaves no stale watcher and a second call
        // cannot dispose it twice.
        _watcher = null;
        try
        {
            watcher?.Dispose();
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Слушатель прокрутки ленты не снят ({ErrorType})", exception.GetType().Name);
        }
    }
}
