namespace torraVik.Core.Maintenance;

public sealed record UserDataEraseReport(
    long AudioBytes,
    long AudioBytesNotOverwritten,
    long DatabaseBytes,
    long OtherBytes,
    IReadOnlyList<UserDataLocation> Skipped,
    IReadOnlyList<string> Problems,
    bool StoreInUse)
{
    /// <summary>
    /// True only when there are no problems, the store was not in use and all
    /// audio bytes were overwritten.
    /// </summary>
    public bool IsClean => Problems.Count == 0 && !StoreInUse && AudioBytesNotOverwritten == 0;
}
