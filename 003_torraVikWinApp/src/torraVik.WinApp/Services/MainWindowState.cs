namespace torraVik.WinApp.Services;

/// <summary>
/// Состояние главного окна для уведомлений после созвона: на переднем ли плане окно, какой созвон
/// в нём открыт, и просьба о внимании (мигание кнопки на панели задач). Окно подключает себя через
/// <see cref="Attach(Func{bool}, Func{long?}, Action)"/>; пока окна нет, оно не на переднем плане
/// и ничего не показывает.
/// </summary>
public sealed partial class MainWindowState : IMainWindowState
{
    private volatile WindowHooks _hooks = new(() => false, () => null, () => { });

    /// <inheritdoc />
    public bool IsForeground => _hooks.IsForeground();

    /// <inheritdoc />
    public long? ShownSessionId => _hooks.ShownSessionId();

    /// <inheritdoc />
    public void RequestAttention() => _hooks.RequestAttention();

    /// <summary>Подключает окно: как узнать передний план и открытый созвон, как попросить внимания.</summary>
    public void Attach(Func<bool> isForeground, Func<long?> shownSessionId, Action requestAttention)
    {
        ArgumentNullException.ThrowIfNull(isForeground);
        ArgumentNullException.ThrowIfNull(shownSessionId);
        ArgumentNullException.ThrowIfNull(requestAttention);
        _hooks = new WindowHooks(isForeground, shownSessionId, requestAttention);
    }

    private sealed record WindowHooks(Func<bool> IsForeground, Func<long?> ShownSessionId, Action RequestAttention);
}
