/*
 * Builds the page's XAML-declared interface when the page is created without arguments.
 */
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using System.Runtime.InteropServices.WindowsRuntime;

namespace torraVik.WinApp.Pages;

public partial class CallViewPage :ContentPage
{

	public CallViewPage()
	{
		InitializeComponent();
	}
}
