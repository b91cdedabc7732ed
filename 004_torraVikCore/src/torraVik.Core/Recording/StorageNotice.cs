/*
 * A recording notice with a kind, a message and a pending-event count.
 */
namespace torraVik.Core.Recording;

public sealed record StorageNotice(
    StorageNoticeKind Kind,
    string Message,
    int PendingEvents) : RecordingNotice;
