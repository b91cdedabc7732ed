/*
 * Three notice kinds; SavedDiarized is zero and thus the default value.
 */
namespace torraVik.WinApp.Services;

public enum AppNoticeKind
{
  SavedDiarized,
  Saved,
  SavedNotDiarized,
}
