/*
 * Code-behind for the update choice window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class ChooseUpdateWindow : Window
    {
        public ChooseUpdateWindow()
        {
            this.InitializeComponent();
        }
    }
}
