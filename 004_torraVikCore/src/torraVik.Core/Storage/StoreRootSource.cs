namespace torraVik.Core.Storage;

/// <summary>Откуда взят каталог хранилища.</summary>
public enum StoreRootSource
{
    /// <summary>
    /// Numeric values follow declaration order; adding a member at the end keeps the existing
    /// values.
    /// </summary>
    CommandLine,
    Environment,
    Default,
}
