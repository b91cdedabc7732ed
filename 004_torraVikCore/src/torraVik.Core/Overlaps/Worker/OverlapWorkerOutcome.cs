namespace torraVik.Core.Overlaps.Worker;

// How the child ended, from the parent's side.
public sealed record OverlapWorkerOutcome(OverlapWorkerOutcomeKind Kind,
                                           int? ExitCode,
                                           OverlapWorkerFinished? Result,
                                           OverlapWorkerFailed? Failure,
                                           long? CrashedMomentId,
                                           string Problem);
