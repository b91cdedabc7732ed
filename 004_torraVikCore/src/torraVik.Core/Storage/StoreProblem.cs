namespace torraVik.Core.Storage;

/// <summary>
/// One integrity problem found in the store, optionally tied to a session and a path.
/// </summary>
public sealed record StoreProblem(
    StoreProblemKind Kind,
    string Message,
    long? SessionId,
    string? Path);
