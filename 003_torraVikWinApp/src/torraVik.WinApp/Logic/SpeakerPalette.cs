namespace torraVik.WinApp.Logic;

/// <summary>
/// Ключи цветов говорящего в словарях тем (Colors.Dark/Light.xaml) по слоту из <see cref="SpeakerNames"/>:
/// 0 — «Я» (акцент), отрицательный — собеседники без кластера (Them), 1…32 — S1…S32.
/// Fill — фон кружка, Ink — знак на фоне, Text — имя в тексте.
/// </summary>
public static class SpeakerPalette
{
    // Столько слотов S1…S32 в словарях тем.
    private const int Slots = 32;

    public static string FillKey(int slot) => Prefix(slot) + "Color";

    public static string InkKey(int slot) => Prefix(slot) + "InkColor";

    public static string TextKey(int slot) => Prefix(slot) + "TextColor";

    /// <summary>
    /// Slots above 32 wrap around: 33 gives ((33 - 1) % 32) + 1 = 1, so S1; 64 gives S32.
    /// </summary>
    private static string Prefix(int slot) => slot switch
    {
        0 => "Accent",
        < 0 => "Them",
        _ => "S" + ((slot - 1) % Slots + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
