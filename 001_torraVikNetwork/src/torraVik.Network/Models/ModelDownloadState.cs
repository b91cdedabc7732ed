/*
 * States of a model download; Preparing is zero, so an unassigned state defaults to Preparing
 * rather than Queued.
 */
namespace torraVik.Network.Models;

public enum ModelDownloadState
{
    Preparing = 0,
    Downloading = 1,
    Extracting = 2,
    Verifying = 3,
    Completed = 4,
    Stopped = 5,
    Failed = 6,
    Queued = 7,
}
