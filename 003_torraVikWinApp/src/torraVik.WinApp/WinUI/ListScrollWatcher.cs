using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Следит за прокруткой списка MAUI по его ScrollViewer в WinUI: сообщает расстояние до низа (DIP) после
/// каждой прокрутки и изменение высоты содержимого. Снимается через <see cref="Dispose"/>.
/// </summary>
public sealed class ListScrollWatcher : IDisposable
{
    private readonly ScrollViewer _scroll;
    private readonly Action<double> _distanceChanged;
    private readonly Action? _extentChanged;
    private readonly long _extentToken;
    private bool _disposed;

    private ListScrollWatcher(ScrollViewer scroll, Action<double> distanceChanged, Action? extentChanged)
    {
        _scroll = scroll;
        _distanceChanged = distanceChanged;
        _extentChanged = extentChanged;
        _scroll.ViewChanged += OnViewChanged;
        _extentToken = _scroll.RegisterPropertyChangedCallback(ScrollViewer.ExtentHeightProperty, OnExtentChanged);
    }

    /// <summary>
    /// Подключается к списку, у которого уже есть платформенное представление.
    /// </summary>
    /// <returns>Слушатель, или <see langword="null"/>, когда ScrollViewer в дереве списка не найден
    /// (представление ещё не построено).</returns>
    public static ListScrollWatcher? TryAttach(
        Microsoft.Maui.Controls.ItemsView list, Action<double> distanceChanged, Action? extentChanged)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(distanceChanged);
        if (list.Handler?.PlatformView is not DependencyObject root)
        {
            return null;
        }

        var scroll = root as ScrollViewer ?? FindScrollViewer(root);
        return scroll is null ? null : new ListScrollWatcher(scroll, distanceChanged, extentChanged);
    }

    /// <summary>Расстояние от нижнего края видимой части до конца содержимого, в DIP.</summary>
    public double DistanceFromBottom =>
        Math.Max(_scroll.ExtentHeight - _scroll.VerticalOffset - _scroll.ViewportHeight, 0d);

    /// <summary>Прокручивает список к концу содержимого без анимации.</summary>
    /// <returns><see langword="false"/>, когда прокрутка не принята (слушатель снят или ScrollViewer отказал).</returns>
    public bool ScrollToEnd() =>
        !_disposed && _scroll.ChangeView(null, _scroll.ScrollableHeight, null, disableAnimation: true);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _scroll.ViewChanged -= OnViewChanged;
        _scroll.UnregisterPropertyChangedCallback(ScrollViewer.ExtentHeightProperty, _extentToken);
    }

    private void OnViewChanged(object? sender, Microsoft.UI.Xaml.Controls.ScrollViewerViewChangedEventArgs e)
    {
        if (!_disposed)
        {
            _distanceChanged(DistanceFromBottom);
        }
    }

    private void OnExtentChanged(DependencyObject sender, DependencyProperty property)
    {
        if (!_disposed)
        {
            _extentChanged?.Invoke();
        }
    }

    // Первый ScrollViewer в визуальном дереве, обход в ширину: у ListView он внутри шаблона.
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            var count = VisualTreeHelper.GetChildrenCount(node);
            for (var index = 0; index < count; index++)
            {
                var child = VisualTreeHelper.GetChild(node, index);
                if (child is ScrollViewer scroll)
                {
                    return scroll;
                }

                queue.Enqueue(child);
            }
        }

        return null;
    }
}
