/*
 * Three prompt values; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum ConsentPrompt
{
  None,
  FirstConfirmation,
  Reminder,
}
