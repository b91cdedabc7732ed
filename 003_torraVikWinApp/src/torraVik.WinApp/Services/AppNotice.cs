namespace torraVik.WinApp.Services;

/// <summary>A notice for the window to show, tied to the session it belongs to.</summary>
public sealed record AppNotice(long SessionId, AppNoticeKind Kind, string Text, string Title);
