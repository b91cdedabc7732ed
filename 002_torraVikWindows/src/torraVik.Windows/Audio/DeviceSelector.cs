namespace torraVik.Windows.Audio;

/// <summary>
/// Селектор аудиоустройства: дефолтное устройство связи или консоли, устройство по идентификатору
/// конечной точки или по подстроке имени.
/// </summary>
/// <param name="Kind">Тип селектора.</param>
/// <param name="Value">Значение селектора: идентификатор endpoint (<see cref="DeviceSelectorKind.ById"/>) или подстрока имени устройства
/// (<see cref="DeviceSelectorKind.ByName"/>); <c>null</c> для селекторов дефолтного устройства.</param>
public sealed record DeviceSelector(DeviceSelectorKind Kind, string? Value = null)
{
    /// <summary>
    /// Селектор дефолтного устройства связи Windows (роль Communications).
    /// </summary>
    public static DeviceSelector DefaultCommunications { get; } =
        new(DeviceSelectorKind.DefaultCommunications);

    /// <summary>Селектор дефолтного устройства Windows (роль Console).</summary>
    public static DeviceSelector DefaultConsole { get; } = new(DeviceSelectorKind.DefaultConsole);

    private static readonly string CommunicationsKeyword = "communications";

    private static readonly string ConsoleKeyword = "console";

    /// <summary>
    /// ToString writes this same prefix back, so Parse(selector.ToString()) yields an equal ById
    /// selector.
    /// </summary>
    private static readonly string IdPrefix = "id:";

    /// <summary>
    /// Разбирает текст селектора: слова <c>communications</c> и <c>console</c> (без учета регистра) — дефолтные
    /// устройства, <c>id:</c> с идентификатором — выбор по ID конечной точки, любой другой текст —
    /// <see cref="DeviceSelectorKind.ByName"/> по подстроке имени.
    /// </summary>
    /// <param name="text">Текст селектора.</param>
    public static DeviceSelector Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Селектор устройства пуст.", nameof(text));
        }

        if (trimmed.Equals(CommunicationsKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultCommunications;
        }

        if (trimmed.Equals(ConsoleKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultConsole;
        }

        // Keywords are checked before the prefix, so only text starting with "id:" selects by
        // endpoint ID; the prefix itself matches in any case, e.g. "ID:abc".
        if (trimmed.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Whitespace after the prefix is dropped, so "id:  abc " gives "abc", and "id:" alone
            // is rejected below.
            var value = trimmed[IdPrefix.Length..].Trim();
            if (value.Length == 0)
            {
                throw new ArgumentException(
                    "После «id:» нужен ID конечной точки (см. команду devices).",
                    nameof(text));
            }

            return new DeviceSelector(DeviceSelectorKind.ById, value);
        }

        // Any text that is not a keyword or "id:" becomes a name substring, trimmed but with its
        // case kept.
        return new DeviceSelector(DeviceSelectorKind.ByName, trimmed);
    }

    /// <inheritdoc />
    public override string ToString() => Kind switch
    {
        DeviceSelectorKind.DefaultCommunications => CommunicationsKeyword,
        DeviceSelectorKind.DefaultConsole => ConsoleKeyword,
        DeviceSelectorKind.ById => IdPrefix + Value,
        _ => Value ?? string.Empty,
    };
}
