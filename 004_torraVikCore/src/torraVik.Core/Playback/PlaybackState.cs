/*
 * Player states; NoSession is zero, so it is the default.
 */
namespace torraVik.Core.Playback;

/// <summary>Состояние проигрывателя звонка.</summary>
public enum PlaybackState
{
    NoSession,
    Opening,
    Ready,
    Playing,
    Paused,
    Ended,
    Failed,
    Closed,
}
