namespace torraVik.WinApp.Services;

/// <summary>
/// Notices the app raised for the window to show at its next foregrounding.
/// One slot, newest wins. The slot carries the notice together with the session it
/// belongs to, so a notice for one session can be discarded without touching another's.
/// </summary>
/// <remarks>
/// The slot is read and written with Volatile and Interlocked.
/// </remarks>
public sealed class AppNotices
{
    /// <summary>
    /// Accessed only through Volatile and Interlocked, never under a lock.
    /// </summary>
    private AppNotice? _current;

    /// <summary>The unclaimed notice, if any.</summary>
    public AppNotice? Current => Volatile.Read(ref _current);

    /// <summary>Raised with the new notice, or with null when the notice is dismissed.</summary>
    public event Action<AppNotice>? Changed;

    /// <summary>Records an unclaimed notice for the window to show at its next foregrounding; newest wins.</summary>
    public void Show(AppNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Replaces any notice regardless of session; the older one is lost.
        Volatile.Write(ref _current, notice);
        // Raised on the caller's thread; nothing here posts to the UI.
        Changed?.Invoke(notice);
    }

    /// <summary>
    /// Clears a notice nothing claimed, so the next foregrounding - if there is one -
    /// shows no stale one.
    /// </summary>
    public void Dismiss()
    {
        // Exchange lets only the caller that actually cleared a notice raise Changed. An empty
        // slot raises nothing.
        if (Interlocked.Exchange(ref _current, null) is not null)
        {
            // Handlers must accept null despite the non-nullable signature.
            Changed?.Invoke(null!);
        }
    }

    /// <summary>Clears the notice only when it belongs to <paramref name="sessionId"/>.</summary>
    /// <remarks>
    /// Lets a dead session's notice be discarded without wiping a live session's notice.
    /// </remarks>
    public void DismissFor(long sessionId)
    {
        var notice = Current;
        if (notice is not null && notice.SessionId == sessionId)
        {
            Dismiss();
        }
    }
}

/// <summary>
/// <see cref="IMainWindowState"/> while there is no window: no foreground surface,
/// no shown session, and no attention to request.
/// </summary>
public sealed class DetachedMainWindowState : IMainWindowState
{
    public bool IsForeground => false;

    public long? ShownSessionId => null;
    public void RequestAttention()
    {
    }
}
