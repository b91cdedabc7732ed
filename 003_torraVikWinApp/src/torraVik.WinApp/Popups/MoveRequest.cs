namespace torraVik.WinApp.Popups;

/// <summary>
/// Selection made in a move dialog: the target speaker and whether the whole block moves.
/// </summary>
public sealed record MoveRequest(long? TargetSpeakerId, bool WholeBlock);
