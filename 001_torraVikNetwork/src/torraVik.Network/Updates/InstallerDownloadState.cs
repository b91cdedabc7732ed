/*
 * Outcomes of an installer download; Success is zero, so an unassigned value reads as Success.
 */
namespace torraVik.Network.Updates;

public enum InstallerDownloadState
{
    Success = 0,
    Cancelled = 1,
    Failed = 2,
}
