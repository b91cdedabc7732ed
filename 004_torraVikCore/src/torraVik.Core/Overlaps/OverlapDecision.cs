/*
 * Records one overlap decision: the main stream, the outcome state, optional second-speaker text
 * and groups, three optional numeric values, and optional refined main text.
 */
using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps;

internal sealed record OverlapDecision(
	int MainStream,
	OverlapMomentState Outcome,
	string? SecondText,
	long? SecondGroup,
	long? TransferGroup,
	long? HintGroup,
	bool SameVoiceHint,
	double? MainOwn,
	double? MainBestOther,
	double? SecondBest,
	string? MainRefinedText = null,
	OverlapRefinementState RefinementState = OverlapRefinementState.None)
{
	/// <summary>
	/// Returns MainRefinedText unchanged, so it is null unless a refined text was given.
	/// </summary>
	public string? RefinedMainText => MainRefinedText;
	/// <summary>
	/// True only for the Applied state; the default None gives false.
	/// </summary>
	public bool IsRefinementApplied => RefinementState == OverlapRefinementState.Applied;
}
