/*
 * An init-only record of optional hooks and substitutes applied when a store is opened; each
 * property is nullable, so an instance built with an object initializer leaves every unset member
 * null.
 */
namespace torraVik.Core.Storage;

internal sealed record StoreOpenOverrides
{
    public IProcessLiveness? ProcessLiveness { get; init; }

    public Action<string, string>? MoveDirectory { get; init; }

    public Action? AfterUtteranceUpdate { get; init; }

    public Action? AfterSpeakerNamesReset { get; init; }

    public Action? AfterOverlapRecount { get; init; }

    public Action<long>? BeforeOverlapResultCommit { get; init; }

    public EraseHooks? Erase { get; init; }

    public IReadOnlyList<StoreMigration>? Migrations { get; init; }

    public int? TargetSchemaVersion { get; init; }

    public MigrationFaults? MigrationFaults { get; init; }
}
