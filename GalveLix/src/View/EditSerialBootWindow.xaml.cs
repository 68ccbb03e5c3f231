/*
 * Code-behind for the serial boot edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditSerialBootWindow : Window
    {
        public EditSerialBootWindow()
        {
            this.InitializeComponent();
        }
    }
}
