namespace torraVik.Core.Storage;

/// <summary>Значения колонки <c>sessions.state</c> (см. <see cref="StoredSessionStates"/>).</summary>
internal static class SessionStates
{
    /// <summary>Сессия записывается сейчас.</summary>
    public const string Recording = "recording";
}
