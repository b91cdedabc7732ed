namespace torraVik.WinApp.Logic;

// The live feed follows the current row until the user scrolls away; the jump button brings it back.
public sealed class CurrentLineFollower
{
	public static readonly TimeSpan OwnScrollWindow = TimeSpan.FromMilliseconds(300);
	public static readonly TimeSpan MinScrollInterval = TimeSpan.FromMilliseconds(500);

	private readonly TimeProvider _time;
	private long? _lastScroll;
	private long? _ownScroll;

	public CurrentLineFollower(TimeProvider timeProvider)
	{
		_time = timeProvider;
		Following = true;
	}

	public bool Following { get; private set; }
	public bool ShowJumpButton => !Following;

	// At most one post per MinScrollInterval.
	public bool OnCurrentChanged()
	{
		if (!Following)
		{
			return false;
		}

		long now = _time.GetTimestamp();
		// With changes at 0, 200 and 600 ms, only 0 and 600 post.
		if (_lastScroll is { } last && _time.GetElapsedTime(last, now) < MinScrollInterval)
		{
			return false;
		}

		_lastScroll = now;
		return true;
	}

	// A scroll within OwnScrollWindow after an own scroll is not taken as the user's.
	public void OnOwnScroll()
	{
		long now = _time.GetTimestamp();
		_ownScroll = now;
		// This also restarts the throttle, so the next post waits a full MinScrollInterval.
		_lastScroll = now;
	}

	public void OnScrolled()
	{
		// A scroll exactly OwnScrollWindow after our own still counts as ours; any later scroll
		// stops following.
		if (_ownScroll is { } own && _time.GetElapsedTime(own) <= OwnScrollWindow)
		{
			return;
		}

		Following = false;
	}

	// Returning tracks the current line from the next change.
	public void OnJumpRequested()
	{
		Following = true;
		// Cleared so the next change posts at once.
		_lastScroll = null;
	}
}
