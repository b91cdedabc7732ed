/*
 * Init-only run settings; unset properties default to false or null.
 */
namespace torraVik.Core.Overlaps;

public sealed record OverlapRunOptions
{
    public bool Automatic { get; init; }
    public string? DiagnosticsDirectory { get; init; }
    public bool CollectDiagnostics { get; init; }
}
