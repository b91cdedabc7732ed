/*
 * Defines a recording notice that carries only a message string.
 */
namespace torraVik.Core.Recording;

public sealed record OutputNotice(string Message) : RecordingNotice;
