/*
 * Code-behind for the user strings window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class UserStringsWindow : Window
    {
        public UserStringsWindow()
        {
            this.InitializeComponent();
        }
    }
}
