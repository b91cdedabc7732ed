using torraVik.Windows.Recording;

namespace torraVik.WinApp.WinUI;

/// <summary>Дошёл ли до помощника сигнал активации.</summary>
internal enum ActivationSignal
{
  /// <summary>
  /// NotDelivered is value 0, so an unset signal reads as not delivered.
  /// </summary>
  NotDelivered,

  Delivered,

  Acknowledged,
}

/// <summary>Запуск процесса помощника.</summary>
internal delegate int HelperStarter(string applicationPath, string commandLine, string workingDirectory, out int processId, out IHelperProcess process, out bool breakawayRefused);

/// <summary>Запущенный процесс помощника.</summary>
internal interface IHelperProcess : IDisposable
{
  /// <summary>
  /// ExitSignal may be null; callers must handle that before waiting on it.
  /// </summary>
  WaitHandle? ExitSignal { get; }

  /// <summary>
  /// Read exitCode only when this returns true.
  /// </summary>
  bool TryGetExitCode(out uint exitCode);
}

/// <summary>Именованные события, мьютексы и пауза, через которые идёт согласование с помощником.</summary>
internal interface IGatePrimitives
{
  /// <summary>
  /// Returned events and mutexes are disposable handles that the caller receives.
  /// </summary>
  EventWaitHandle CreateEvent(string name);

  Mutex CreateMutex(string name);

  /// <summary>
  /// On false the handle may be null; use it only on true.
  /// </summary>
  bool TryOpenEvent(string name, out EventWaitHandle? handle);

  /// <summary>
  /// Delays go through this interface, so the implementation controls how waiting happens.
  /// </summary>
  void Sleep(TimeSpan delay);
}
