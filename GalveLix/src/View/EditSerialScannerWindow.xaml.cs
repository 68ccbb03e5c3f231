/*
 * Code-behind for the serial scanner edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditSerialScannerWindow : Window
    {
        public EditSerialScannerWindow()
        {
            this.InitializeComponent();
        }
    }
}
