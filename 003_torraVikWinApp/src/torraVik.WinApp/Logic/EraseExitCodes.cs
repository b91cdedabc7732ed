/*
 * Fixed process exit codes: zero means Done, and every other outcome gets its own value from one
 * to five.
 */
namespace torraVik.WinApp.Logic;

public static class EraseExitCodes
{
  public const int Done = 0;
  public const int Unexpected = 1;
  public const int BadArguments = 2;
  public const int Leftovers = 3;
  public const int AppRunning = 4;
  public const int StoreInUse = 5;
}
