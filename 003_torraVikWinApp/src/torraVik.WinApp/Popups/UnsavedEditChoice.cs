/*
 * Four choices; an unset value defaults to Cancel, not None.
 */
namespace torraVik.WinApp.Popups;

public enum UnsavedEditChoice
{
  Cancel,
  Save,
  Discard,
  None,
}
