using torraVik.Core.Settings;

namespace torraVik.WinApp.Services;

/// <summary>Применяет выбранную тему к окну; в приложении это делает <see cref="ThemeService"/>.</summary>
public interface IThemeApplier
{
    void Apply(ThemeChoice choice);
}
