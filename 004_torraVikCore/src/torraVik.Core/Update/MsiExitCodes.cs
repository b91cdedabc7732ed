using System.Diagnostics.CodeAnalysis;

namespace torraVik.Core.Update;

/// <summary>Смысл кода выхода <c>msiexec</c>.</summary>
[SuppressMessage(
    "Microsoft.Naming",
    "CA1720:Идентификатор содержит имя типа",
    Justification = "Имена классов MSI-кодов выхода (install-plan.md §6): Success, Failed, "
        + "RebootRequired и Busy соответствуют установленной спецификации.")]
public enum MsiExitClass
{
    /// <summary>Код 0.</summary>
    Success,

    /// <summary>Коды 1641 и 3010: успех, перезагрузка обязательна.</summary>
    RebootRequired,

    /// <summary>Код 1618: установщик занят, можно повторить позже.</summary>
    Busy,

    /// <summary>Любой иной код.</summary>
    Failed,
}

/// <summary>Классификация кодов выхода <c>msiexec</c>.</summary>
public static class MsiExitCodes
{
    /// <summary>Класс кода.</summary>
    public static MsiExitClass Classify(int exitCode) => exitCode switch
    {
        0 => MsiExitClass.Success,
        1641 or 3010 => MsiExitClass.RebootRequired,
        1618 => MsiExitClass.Busy,
        _ => MsiExitClass.Failed,
    };
}
