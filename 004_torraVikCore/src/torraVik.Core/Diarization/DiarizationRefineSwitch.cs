namespace torraVik.Core.Diarization;

// Рубильник этапа разметки: переменная разработки TALVETEC_DEV_DIARIZATION_REFINE=off
// выключает его, но действует только при запуске из клона.
public static class DiarizationRefineSwitch
{
    public const string Variable = "TALVETEC_DEV_DIARIZATION_REFINE";

    // value — значение переменной; fromRepository — запуск из клона; note заполняется
    // предупреждением, если значение проигнорировано.
    public static bool IsEnabled(string? value, bool fromRepository, out string? note)
    {
        note = null;
        // An unset or blank value keeps the stage on with no note.
        if (string.IsNullOrWhiteSpace(value)) return true;

        if (!fromRepository)
        {
            note = Variable + " игнорируется: переменные разработки действуют только при запуске из клона.";
            return true;
        }

        // Only "off", trimmed and in any case, turns it off; any other value keeps it on and sets
        // a note.
        if (string.Equals(value.Trim(), "off", StringComparison.OrdinalIgnoreCase)) return false;

        note = Variable + " игнорируется: допустимо только off.";
        return true;
    }
}
