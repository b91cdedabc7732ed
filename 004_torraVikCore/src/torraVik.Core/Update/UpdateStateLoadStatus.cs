/*
 * Outcomes of loading saved update state; Loaded is zero, so the default reads as Loaded.
 */
namespace torraVik.Core.Update;

public enum UpdateStateLoadStatus
{
    Loaded,
    Missing,
    Reset,
    Newer,
    Unreadable
}
