/*
 * UI hooks: an awaitable consent prompt closable by token, and a window opener.
 */
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Services;

public interface IRecordingStartUi
{
  Task<ConsentAnswer> ShowConsentAsync(ConsentContent content, CancellationToken closeToken);

  void OpenRecordingWindow();
}
