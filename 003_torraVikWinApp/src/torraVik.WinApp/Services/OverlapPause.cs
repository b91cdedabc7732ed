/*
 * Three pause kinds; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Services;

public enum OverlapPause
{
  None,
  Recording,
  Diarization,
}
