/*
 * Code-behind for the scaled pressure window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class ScaledPressureWindow : Window
    {
        public ScaledPressureWindow()
        {
            this.InitializeComponent();
        }
    }
}
