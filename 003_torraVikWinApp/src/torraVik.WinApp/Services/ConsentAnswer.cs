namespace torraVik.WinApp.Services;

/// <summary>Ответ пользователя на диалог согласия.</summary>
public sealed record ConsentAnswer(bool Confirmed, bool DontShowAgain)
{
    /// <summary>
    /// Both flags false: recording is refused and nothing is remembered.
    /// </summary>
    public static readonly ConsentAnswer Declined = new(false, false);
}
