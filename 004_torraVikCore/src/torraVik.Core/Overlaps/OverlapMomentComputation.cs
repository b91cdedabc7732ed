/*
 * Carries an overlap decision together with both sample streams, voice start and end times, the
 * Audio time span, and optional refined main text.
 */
namespace torraVik.Core.Overlaps;

internal sealed record OverlapMomentComputation(
	OverlapDecision Decision,
	float[] SecondStream,
	float[] MainStream,
	TimeSpan VoiceStart,
	TimeSpan VoiceEnd,
	TimeSpan Audio,
	string? RefinedMainText = null,
	OverlapRefinementState RefinementState = OverlapRefinementState.None
)
{
	/// <summary>
	/// Returns RefinedMainText unchanged, so it stays null when no refined text was given.
	/// </summary>
	public string? MainRefinedText => RefinedMainText;
	/// <summary>
	/// True only for Applied; the default None and every other state yield false.
	/// </summary>
	public bool IsRefinementApplied => RefinementState == OverlapRefinementState.Applied;
}
