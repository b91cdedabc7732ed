/*
 * Contract through which recording logic pushes status, timer text and batches of feed changes
 * onto a page.
 */
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Pages;

internal interface IRecordingPageView
{
  void ShowStatus(RecordingStatusView status, bool stopping);

  void ShowTimer(string timer);

  void ShowLevels();

  void ShowFeed(IReadOnlyList<FeedChange> changes);

  void ShowPanels();
}
