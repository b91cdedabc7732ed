/*
 * Lets WinRT data binding reach the MAUI CollectionView's SelectionMode through
 * ICustomPropertyProvider: a name lookup returns one shared property object, and its getter and
 * setter cast the binding target and read or write SelectionMode on it. Other names and every
 * indexed lookup return null. The lookup itself is static, so it needs no view instance.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Data;

namespace torraVik.WinApp.Controls;

/// <summary>
/// CollectionView, адаптированный под полностью AOT-скомпилированное приложение.
/// </summary>
/// <remarks>
/// Отдаёт WinRT-привязкам свойство <c>SelectionMode</c> через
/// <see cref="ICustomPropertyProvider"/>; остальные свойства не публикуются.
/// </remarks>
public class AotCollectionView : CollectionView, ICustomPropertyProvider
{
    public Type Type => typeof(AotCollectionView);

    /// <summary>
    /// Holds no per-view state, since each call receives its target, so one instance serves every
    /// view.
    /// </summary>
    private static readonly SelectionModeCustomProperty SelectionModeCustomPropertyInstance = new SelectionModeCustomProperty();

    public ICustomProperty GetCustomProperty(string name)
    {
        return FindCustomProperty(name);
    }

    internal static ICustomProperty FindCustomProperty(string name)
    {
        // The ordinal comparison is case-sensitive, so "selectionMode" yields null.
        if (string.Equals(name, nameof(SelectionMode), StringComparison.Ordinal))
        {
            return SelectionModeCustomPropertyInstance;
        }

        return null;
    }

    public ICustomProperty GetIndexedProperty(string name, Type type)
    {
        return null;
    }

    public string GetStringRepresentation()
    {
        return nameof(AotCollectionView);
    }

    private sealed class SelectionModeCustomProperty : ICustomProperty
    {
        public bool CanRead => true;

        public bool CanWrite => true;

        public string Name => nameof(SelectionMode);

        public Type Type => typeof(SelectionMode);

        public object GetValue(object target)
        {
            // A target that is not an AotCollectionView throws InvalidCastException; a null target
            // throws NullReferenceException on the property access.
            return ((SelectableItemsView)(AotCollectionView)target).SelectionMode;
        }

        /// <summary>
        /// The value must be a boxed SelectionMode; a null value fails when unboxed.
        /// </summary>
        public void SetValue(object target, object value)
        {
            ((SelectableItemsView)(AotCollectionView)target).SelectionMode = (SelectionMode)value;
        }

        /// <summary>
        /// Indexed access throws rather than returning null as the provider's lookups do.
        /// </summary>
        public object GetIndexedValue(object target, object index)
        {
            throw new NotSupportedException($"Свойство {nameof(SelectionMode)} не индексируемое.");
        }

        public void SetIndexedValue(object target, object value, object index)
        {
            throw new NotSupportedException($"Свойство {nameof(SelectionMode)} не индексируемое.");
        }
    }
}
