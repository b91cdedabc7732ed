namespace torraVik.Core.Storage;

/// <summary>Вид проблемы, найденной проверкой хранилища.</summary>
public enum StoreProblemKind
{
    /// <summary>
    /// Underlying values follow declaration order, so inserting a member renumbers every member
    /// after it.
    /// </summary>
    Integrity,
    SearchIndex,
    MissingAudio,
    OrphanAudio,
    DiarizationAudio,
    OverlapAudio,
    IncompleteDelete,
}
