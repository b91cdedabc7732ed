/*
 * Seven channel states; an unset value defaults to Starting, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum ChannelIndicator
{
  Starting,
  Capturing,
  Reconnecting,
  NoDevice,
  DeviceBusy,
  Failed,
  Stopped,
}
