namespace torraVik.Network.Updates;

public enum InstallerDownloadState
{
    Completed = 0,
    Stopped = 1,
    Failed = 2,
}
