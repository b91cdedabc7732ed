/*
 * Chooses the row template for protocol lines: editing rows get Editing, second-voice rows get
 * SecondVoice, and other rows and any non-row item get Normal.
 */
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Pages;

/// <summary>Шаблон строки протокола для WinUI.</summary>
public sealed class ProtocolRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Normal { get; set; }
    public DataTemplate? Editing { get; set; }
    public DataTemplate? SecondVoice { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        // Editing wins over SecondVoice, and a row whose chosen template is unset throws instead
        // of getting null.
        return (item is ProtocolRow row)
            ? (row.IsEditing ? Editing : row.IsSecondVoice ? SecondVoice : Normal)
             ?? throw new InvalidOperationException("Шаблоны строки не заданы.")
            : (Normal ?? throw new InvalidOperationException("Шаблоны строки не заданы."));
    }
}
