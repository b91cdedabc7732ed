using System.Diagnostics;

namespace torraVik.Windows.Processes;

/// <summary>Запускает рабочий процесс приложения (тот же exe в режиме исполнителя).</summary>
public interface IWorkerProcessLauncher
{
    /// <summary>
    /// Запускает процесс с аргументами режима исполнителя; стандартные ввод и вывод перенаправлены (UTF-8 без BOM)
    /// для протокола; поток ошибок наследуется.
    /// </summary>
    Process Start(IReadOnlyList<string> arguments);
}
