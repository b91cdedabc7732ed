/*
 * Code-behind for a MAUI resource dictionary whose XAML is compiled at build time.
 */
namespace torraVik.WinApp.Resources.Styles;

[global::Microsoft.Maui.Controls.Xaml.XamlCompilation(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public partial class LightColors : global::Microsoft.Maui.Controls.ResourceDictionary
{

	public LightColors()
	{
		// Loads the entries declared in the paired XAML; without this call the dictionary stays
		// empty.
		InitializeComponent();
	}
}
