/*
 * Two line kinds; Utterance is zero, so it is the default value.
 */
namespace torraVik.WinApp.Logic;

public enum LineKind
{
  Utterance,
  SecondVoice,
}
