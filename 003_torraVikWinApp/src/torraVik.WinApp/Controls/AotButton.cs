/*
 * Exposes a MAUI Button's Text to WinRT data binding through ICustomPropertyProvider.
 * GetCustomProperty returns one shared TextCustomProperty for the exact name "Text" and null for
 * any other name. That property reads and writes Text on whichever button it is given, and it
 * rejects indexed access.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Data;

namespace torraVik.WinApp.Controls;

/// <summary>
/// Button, адаптированная под полностью AOT-скомпилированное приложение.
/// </summary>
/// <remarks>
/// Отдаёт WinRT-привязкам свойство <c>Text</c> через <see cref="ICustomPropertyProvider"/>
/// (как <see cref="AotCollectionView"/> — <c>SelectionMode</c>); остальные свойства не публикуются.
/// </remarks>
public class AotButton : Button, ICustomPropertyProvider
{
    /// <summary>
    /// The property keeps no state; the target button comes with each call, so one instance serves
    /// every button.
    /// </summary>
    private static readonly TextCustomProperty TextCustomPropertyInstance = new();

    public Type Type => typeof(AotButton);

    public ICustomProperty? GetCustomProperty(string name) =>
        string.Equals(name, nameof(Text), StringComparison.Ordinal) ? TextCustomPropertyInstance : null;

    public ICustomProperty? GetIndexedProperty(string name, Type type) => null;

    /// <summary>
    /// With a null Text the string is the type name.
    /// </summary>
    public string GetStringRepresentation() => Text ?? nameof(AotButton);

    private sealed class TextCustomProperty : ICustomProperty
    {
        public bool CanRead => true;

        public bool CanWrite => true;

        public string Name => nameof(Text);

        public Type Type => typeof(string);

        /// <summary>
        /// A target that is not an AotButton throws InvalidCastException; the Button cast selects
        /// Button's Text property.
        /// </summary>
        public object? GetValue(object target) => ((Button)(AotButton)target).Text;

        /// <summary>
        /// A value that is not a string sets Text to null.
        /// </summary>
        public void SetValue(object target, object value) => ((Button)(AotButton)target).Text = value as string;

        public object GetIndexedValue(object target, object index) =>
            throw new NotSupportedException($"Свойство {nameof(Text)} не индексируемое.");

        public void SetIndexedValue(object target, object value, object index) =>
            throw new NotSupportedException($"Свойство {nameof(Text)} не индексируемое.");
    }
}
