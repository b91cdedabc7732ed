/*
 * Eight activity kinds, implicitly zero through seven; Recording is the default value.
 */
namespace torraVik.WinApp.Services;

public enum ActivityKind
{
  Recording,
  Diarization,
  Overlaps,
  Export,
  Deletion,
  Models,
  FirstRun,
  Exiting,
}
