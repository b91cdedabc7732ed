namespace torraVik.WinApp.Logic;

/// <summary>One step's state on the first-run panel: where it stands, and whether the
/// step can be chosen now.</summary>
public sealed record FirstRunStepState(FirstRunStep Step,
                                       FirstRunStepMark Mark,
                                       bool Clickable);
