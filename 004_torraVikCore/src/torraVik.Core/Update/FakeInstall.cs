namespace torraVik.Core.Update;

/// <summary>
/// Учебный MSI для отработки установщика без настоящего пакета.
/// Имитирует результат установки заданным кодом выхода за заданное число секунд;
/// <see cref="RelaunchVersion"/> — необязательная версия, с которой выполняется перезапуск
/// (её проставляет построитель плана после копии).
/// </summary>
public sealed record FakeInstall(int ExitCode, int Seconds)
{
    /// <summary>Версия, которую перезапущенное приложение считает установленной; <c>null</c> — без подмены.</summary>
    public ProductVersion? RelaunchVersion { get; set; }
}
