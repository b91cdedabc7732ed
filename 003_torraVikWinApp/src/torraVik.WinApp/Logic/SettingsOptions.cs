using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Settings;
using torraVik.Windows.Audio;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Текст и данные страницы настроек. Язык берётся явно.
/// </summary>
public static class SettingsOptions
{
    // Имена языков одинаковы на любом языке интерфейса.
    private const string RussianName = "Русский";
    private const string EnglishName = "English";

    /// <summary>
    /// Микрофоны: сначала умолчание связи, затем умолчание консоли, затем устройства записи.
    /// </summary>
    public static IReadOnlyList<DeviceOption> Microphones(
        IReadOnlyList<AudioDeviceInfo> capture,
        string currentSelector,
        CultureInfo culture)
        => Options(capture, AudioDeviceFlow.Capture, currentSelector,
            UiText.Get("Settings_Microphone_Communications", culture),
            UiText.Get("Settings_Microphone_Console", culture),
            communicationsFirst: true, culture);

    /// <summary>
    /// Динамики: умолчания связи и консоли поменяны местами — для вывода первым идёт
    /// умолчание консоли.
    /// </summary>
    public static IReadOnlyList<DeviceOption> Speakers(
        IReadOnlyList<AudioDeviceInfo> render,
        string currentSelector,
        CultureInfo culture)
        => Options(render, AudioDeviceFlow.Render, currentSelector,
            UiText.Get("Settings_Speaker_Communications", culture),
            UiText.Get("Settings_Speaker_Console", culture),
            communicationsFirst: false, culture);

    /// <summary>
    /// Индекс строки с выбранным устройством или -1, если её нет.
    /// </summary>
    public static int SelectedIndex(IReadOnlyList<DeviceOption> options, string currentSelector)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The selector is normalized the same way as in Options, so the index matches the row
        // Options built, including an appended unmatched row.
        var selected = Normalize(currentSelector);
        for (var index = 0; index < options.Count; index++)
        {
            // The comparison is ordinal, so selectors that differ only in case do not match.
            if (string.Equals(options[index].Selector, selected, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Темы: первый вариант — как в Windows.
    /// </summary>
    public static IReadOnlyList<ChoiceOption<ThemeChoice>> Themes(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        return [
            new ChoiceOption<ThemeChoice>(ThemeChoice.Follow, UiText.Get("Settings_AsWindows", culture)),
            new ChoiceOption<ThemeChoice>(ThemeChoice.Light, UiText.Get("Settings_Theme_Light", culture)),
            new ChoiceOption<ThemeChoice>(ThemeChoice.Dark, UiText.Get("Settings_Theme_Dark", culture))];
    }

    /// <summary>
    /// Языки: как в Windows, затем русский и английский под их собственными именами.
    /// </summary>
    public static IReadOnlyList<ChoiceOption<LanguageChoice>> Languages(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        return [
            new ChoiceOption<LanguageChoice>(LanguageChoice.Follow, UiText.Get("Settings_AsWindows", culture)),
            new ChoiceOption<LanguageChoice>(LanguageChoice.Russian, RussianName),
            new ChoiceOption<LanguageChoice>(LanguageChoice.English, EnglishName)];
    }

    /// <summary>
    /// Подпись к переключателю сохранения звука.
    /// </summary>
    public static string SaveAudioNote(bool saveAudio, CultureInfo culture)
        => UiText.Get(saveAudio ? "Settings_SaveAudioOn" : "Settings_SaveAudioOff", culture);

    /// <summary>
    /// Переключатель сохранения звука: без готового хранилища он отключён и поясняет почему;
    /// без сохранённого значения включён по умолчанию, но недоступен.
    /// </summary>
    public static SaveAudioView SaveAudioFor(bool storeReady, bool? saveAudio, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        if (!storeReady)
        {
            // Without a ready store the toggle is always disabled, and a missing value still shows
            // as on.
            return new SaveAudioView(false, saveAudio ?? true, UiText.Get("Settings_SaveAudioUnavailable", culture));
        }

        // The toggle is enabled only when a value is saved. The note follows the shown state, so
        // an unset value gets the "on" note.
        return new SaveAudioView(saveAudio.HasValue, saveAudio ?? true, SaveAudioNote(saveAudio ?? true, culture));
    }

    /// <summary>
    /// Переключатель автоопределения перекрытий: доступен, только если модель готова.
    /// </summary>
    public static OverlapAutoView OverlapAutoFor(bool modelReady, bool isOn, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        // isOn is shown as given even while the toggle is disabled.
        return new OverlapAutoView(modelReady, isOn, UiText.Get(modelReady ? "Settings_OverlapsAutoNote" : "Settings_OverlapsNoModel", culture));
    }

    /// <summary>Подсказка к имени говорящего «Я».</summary>
    public static string MeNameNote(CultureInfo culture)
        => UiText.Format("Settings_MeNameNote", culture, UiText.Get("Common_SpeakerMe", culture));

    /// <summary>
    /// Строка о редакции приложения.
    /// </summary>
    public static string Edition(CultureInfo culture)
        => UiText.Get("Settings_Edition", culture);

    /// <summary>
    /// Общая часть для микрофонов и динамиков: умолчания Windows, устройства нужного
    /// направления и, если выбранного среди них нет, запись о нём.
    /// </summary>
    private static List<DeviceOption> Options(
        IReadOnlyList<AudioDeviceInfo> devices,
        AudioDeviceFlow flow,
        string currentSelector,
        string communicationsTitle,
        string consoleTitle,
        bool communicationsFirst,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(culture);

        // The two default rows use fixed selectors and always count as connected.
        var common = new DeviceOption("communications", communicationsTitle, Connected: true);
        var console = new DeviceOption("console", consoleTitle, Connected: true);

        // The two defaults always take rows 0 and 1, ahead of every device.
        var options = communicationsFirst ? new List<DeviceOption> { common, console } : new List<DeviceOption> { console, common };
        // Only devices of the requested flow are listed; a list with none of them yields just the
        // two defaults.
        foreach (var device in devices.Where(d => d.Flow == flow))
        {
            // A device row's selector is "id:" followed by the device id.
            options.Add(new DeviceOption($"id:{device.Id}", device.FriendlyName, Connected: true));
        }

        var selected = Normalize(currentSelector);
        // An empty selector adds nothing. A selector matching no row is appended last so the
        // current choice stays visible.
        if (selected.Length > 0 && options.All(option => !string.Equals(option.Selector, selected, StringComparison.Ordinal)))
        {
            // An unmatched "id:" selector is shown with the prefix stripped and marked not
            // connected. Any other unmatched selector is shown by name and counts as connected.
            options.Add(selected.StartsWith("id:", StringComparison.Ordinal) ?
                new DeviceOption(selected, UiText.Format("Settings_Device_NotConnected", culture, selected["id:".Length..]), Connected: false) :
                new DeviceOption(selected, UiText.Format("Settings_Device_ByName", culture, selected), Connected: true));
        }

        return options;
    }

    private static string Normalize(string selector)
    {
        try
        {
            // Parsing and turning back into text gives the form that option selectors are compared
            // against.
            return DeviceSelector.Parse(selector ?? string.Empty).ToString();
        }
        catch (ArgumentException)
        {
            // A selector that throws ArgumentException is kept as trimmed text, and null becomes
            // empty. Other exceptions propagate.
            return (selector ?? string.Empty).Trim();
        }
    }
}

/// <summary>
/// Состояние переключателя сохранения звука.
/// </summary>
public sealed record SaveAudioView(bool Enabled, bool IsOn, string Note);

/// <summary>Состояние переключателя автоопределения перекрытий.</summary>
public sealed record OverlapAutoView(bool Enabled, bool IsOn, string Note);
