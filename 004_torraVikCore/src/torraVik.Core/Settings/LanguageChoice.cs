namespace torraVik.Core.Settings;

/// <summary>Язык интерфейса, выбранный пользователем.</summary>
public enum LanguageChoice
{
    /// <summary>Как в Windows.</summary>
    Follow,

    /// <summary>Русский.</summary>
    Russian,

    /// <summary>Английский.</summary>
    English,
}
