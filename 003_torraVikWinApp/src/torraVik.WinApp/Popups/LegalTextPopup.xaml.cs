/*
 * Builds a popup from a title and a document, with its height set by the caller. Each block
 * becomes a label styled as a heading or as secondary text, added in document order.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.Logging;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Popups;

/// <summary>Юридический текст в обычном всплывающем окне.</summary>
public partial class LegalTextPopup : Popup
{
    private readonly ILogger? _logger;

    public LegalTextPopup(string title, LegalDocument document,
        double height, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(document);

        InitializeComponent();
        _logger = logger;

        TitleLabel.Text = title;
        RootGrid.HeightRequest = height;

        foreach (var block in document.Blocks)
        {
            var label = new Label { Text = block.Text };
            // With a dynamic resource, the label keeps following the style if that resource is
            // later replaced.
            label.SetDynamicResource(StyleProperty, block.IsHeading
                ? "HeadingLabel"
                : "SecondaryLabel");
            BlocksLayout.Add(label);
        }
    }

    /// <summary>Закрывает это же окно без вложенного диалога.</summary>
    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        try
        {
            await CloseAsync();
        }
        catch (Exception ex)
        {
            // Close failures are only logged, because an exception escaping this async void
            // handler would not reach any caller.
            _logger?.LogError(ex, "Окно с текстом соглашения не закрыто");
        }
    }
}
