/*
 * Attached properties that color elements by a speaker slot number. Fill sets the background of
 * any VisualElement, while Ink and Text set a Label's text color, each through its own
 * SpeakerPalette key function. Every change goes through Apply, which checks the element type and
 * binds the target property to the key as a dynamic resource, so the color follows the theme.
 */
using Microsoft.Maui.Controls;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Controls;

public static class SpeakerColor
{
    public static readonly BindableProperty FillProperty =
        BindableProperty.CreateAttached(
            "Fill", typeof(int?), typeof(SpeakerColor), null,
            propertyChanged: (bindable, _, newValue) =>
                Apply<VisualElement>(bindable, nameof(Fill), (int?)newValue,
                    VisualElement.BackgroundColorProperty, SpeakerPalette.FillKey));

    public static int? GetFill(BindableObject view) => (int?)view.GetValue(FillProperty);
    public static void SetFill(BindableObject view, int? value) => view.SetValue(FillProperty, value);

    /// <summary>
    /// Ink and Text target the same Label property, so if both are set, the one changed last
    /// decides the color.
    /// </summary>
    public static readonly BindableProperty InkProperty =
        BindableProperty.CreateAttached(
            "Ink", typeof(int?), typeof(SpeakerColor), null,
            propertyChanged: (bindable, _, newValue) =>
                Apply<Label>(bindable, nameof(Ink), (int?)newValue,
                    Label.TextColorProperty, SpeakerPalette.InkKey));

    public static int? GetInk(BindableObject view) => (int?)view.GetValue(InkProperty);
    public static void SetInk(BindableObject view, int? value) => view.SetValue(InkProperty, value);

    public static readonly BindableProperty TextProperty =
        BindableProperty.CreateAttached(
            "Text", typeof(int?), typeof(SpeakerColor), null,
            propertyChanged: (bindable, _, newValue) =>
                Apply<Label>(bindable, nameof(Text), (int?)newValue,
                    Label.TextColorProperty, SpeakerPalette.TextKey));

    public static int? GetText(BindableObject view) => (int?)view.GetValue(TextProperty);
    public static void SetText(BindableObject view, int? value) => view.SetValue(TextProperty, value);

    private static void Apply<TElement>(
        BindableObject bindable,
        string name,
        int? slot,
        BindableProperty target,
        Func<int, string> keyOf) where TElement : Element
    {
        // Молчаливый пропуск скрыл бы ошибку разметки: на чужом элементе бросаем.
        if (bindable is not TElement view)
            throw new InvalidOperationException(
                $"SpeakerColor.{name} не применимо к {bindable.GetType().Name}: нужен {typeof(TElement).Name}.");

        // A null slot leaves any earlier dynamic resource link in place.
        if (slot is int s)
            view.SetDynamicResource(target, keyOf(s));
    }
}
