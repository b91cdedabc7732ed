/*
 * Holds paging and filter values for a session list; Limit defaults to 30 and Offset to 0.
 */
using System;
using System.Collections.Generic;

namespace torraVik.Core.Storage;

public sealed record SessionListQuery
{
    public int Limit { get; init; } = 30;
    public int Offset { get; init; }
    public DateTimeOffset? StartedFrom { get; init; }
    public DateTimeOffset? StartedBefore { get; init; }
    public IReadOnlyList<string>? SpeakerNames { get; init; }
}
