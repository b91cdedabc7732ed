namespace torraVik.WinApp.WinUI;

/// <summary>
/// Приложение WinUI, поверх которого работает MAUI: <see cref="Program"/> создаёт его внутри
/// <c>Microsoft.UI.Xaml.Application.Start</c>, а оно строит приложение MAUI через <see cref="MauiProgram"/>.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App() => InitializeComponent();

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
