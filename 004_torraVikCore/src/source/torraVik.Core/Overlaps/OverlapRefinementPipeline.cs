namespace torraVik.Core.Overlaps;

/// <summary>what the deep batch pass over a clip's whole source audio concluded.</summary>
public enum OverlapBatchOutcome
{
    /// <summary>every utterance window was shape-resolved from its own audio; the finish-time overlap marking is superseded.</summary>
    Refined,

    /// <summary>the clip carries no speaker overlap worth a rerun; the preliminary result stands, with any overlap marking.</summary>
    Clean,

    /// <summary>too few speakers or too little usable audio; the preliminary result stands, with any overlap marking.</summary>
    Skipped,
}
