/*
 * Code-behind for the serial DAQ edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditSerialDaqWindow : Window
    {
        public EditSerialDaqWindow()
        {
            this.InitializeComponent();
        }
    }
}
