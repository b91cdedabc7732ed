/*
 * Read-only foreground flag and nullable shown session id, plus attention request.
 */
namespace torraVik.WinApp.Services;

public interface IMainWindowState
{
  bool IsForeground { get; }

  long? ShownSessionId { get; }

  void RequestAttention();
}
