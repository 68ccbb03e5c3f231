/*
 * Code-behind for the settings choice window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class ChooseSettingsWindow : Window
    {
        public ChooseSettingsWindow()
        {
            this.InitializeComponent();
        }
    }
}
