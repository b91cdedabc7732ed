/*
 * Snapshot CallView.Build fills per session; EmptyText is null unless the transcript is empty.
 */
namespace torraVik.WinApp.Logic;
using torraVik.Core.Storage;

public sealed record CallViewState(
	long SessionId,
	string Title,
	string Meta,
	IReadOnlyList<ParticipantView> Participants,
	IReadOnlyList<FeedGroup> Transcript,
	string DiarizationStatus,
	string? EmptyText);
