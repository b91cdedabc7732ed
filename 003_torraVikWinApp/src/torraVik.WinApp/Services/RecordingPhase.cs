namespace torraVik.WinApp.Services;

public enum RecordingPhase
{
  Idle,
  Preparing,
  Starting,
  Recording,
  Stopping,
  Saved,
  Failed,
}
