using System.Diagnostics.CodeAnalysis;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Корни для обрезки сборки (trimming/AOT): типы, которые WinUI создаёт и привязывает только через
/// отражение и WinRT (<see cref="Microsoft.UI.Xaml.Data.ICustomPropertyProvider"/> своих элементов, их свойства),
/// иначе обрезка удалит их члены и привязки молча перестанут работать. Вызывается один раз из <c>Main</c>
/// до запуска WinUI.
/// </summary>
public static class WinUiAotRoots
{
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicMethods,
        typeof(Controls.AotCollectionView))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicMethods,
        typeof(Controls.AotButton))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(Pages.ProtocolRow))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(Pages.OverlapRowItem))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(Pages.ParticipantItem))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(Pages.NewVoiceItem))]
    public static void Keep()
    {
        // Тело не нужно: корни задают атрибуты. Вызов держит сам метод (и с ним атрибуты) в сборке.
        GC.KeepAlive(typeof(Controls.AotCollectionView));
        GC.KeepAlive(typeof(Controls.AotButton));
    }
}
