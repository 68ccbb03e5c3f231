/*
 * Code-behind for the about window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }
    }
}
