using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Разметочное расширение XAML <c>{res:Text Ключ}</c>: текст интерфейса по ключу через <see cref="UiText"/>
/// на языке интерфейса. Неизвестный ключ — ошибка при загрузке страницы, а не пустая надпись.
/// </summary>
[ContentProperty(nameof(Key))]
[AcceptEmptyServiceProvider]
public sealed class TextExtension : IMarkupExtension<string>
{
    /// <summary>Ключ ресурса AppResources.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// The service provider is ignored, which is what lets XAML pass none. The culture is whatever
    /// UiText.Get uses when none is given.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider) => UiText.Get(Key);

    /// <summary>
    /// The non-generic interface forwards to the typed method, so both return the same string.
    /// </summary>
    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
