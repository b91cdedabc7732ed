namespace torraVik.Core.Settings;

/// <summary>Тема оформления, выбранная пользователем.</summary>
public enum ThemeChoice
{
    /// <summary>Как в Windows.</summary>
    Follow,

    /// <summary>Светлая.</summary>
    Light,

    /// <summary>Тёмная.</summary>
    Dark,
}
