/*
 * Code-behind for a .NET MAUI resource dictionary whose entries are declared in its paired XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace torraVik.WinApp.Resources.Styles {

    public partial class DarkColors: ResourceDictionary {

        public DarkColors() {
            // Loads the XAML-declared entries; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
