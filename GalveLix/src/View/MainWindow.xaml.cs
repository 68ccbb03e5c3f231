/*
 * Code-behind for the main window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Builds the window from its XAML markup; all behaviour comes from bindings.
            this.InitializeComponent();
        }
    }
}
