using System.Globalization;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Logic;

/// <summary>Пункты фильтра «Участник» из имён собеседников в архиве.</summary>
public static class ParticipantFilter
{
    /// <summary>Первый пункт — «Все участники», затем имена в порядке хранилища с числом разговоров.</summary>
    public static IReadOnlyList<ParticipantOption> Options(IReadOnlyList<SpeakerNameUsage> names, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(names);
        var options = new List<ParticipantOption> { new(UiText.Get("Calls_Participant_All", culture), null) };
        options.AddRange(names.Select(usage => new ParticipantOption(
            UiText.Format("Calls_Participant_Option", culture, usage.Name, usage.Sessions),
            usage.Variants.Count > 0 ? usage.Variants : [usage.Name])));
        return options;
    }

    /// <summary>Тот же участник в новом списке (по любому совпавшему написанию без учёта регистра);
    /// участника больше нет — null.</summary>
    public static ParticipantOption? Reselect(ParticipantOption previous, IReadOnlyList<ParticipantOption> options)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(options);
        if (previous.Variants is null)
        {
            return options.FirstOrDefault(option => option.Variants is null);
        }

        return options.FirstOrDefault(option => option.Variants is not null
            && option.Variants.Intersect(previous.Variants, StringComparer.OrdinalIgnoreCase).Any());
    }
}
