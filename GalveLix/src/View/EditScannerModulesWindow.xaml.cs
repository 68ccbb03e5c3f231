/*
 * Code-behind for the scanner modules edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditScannerModulesWindow : Window
    {
        public EditScannerModulesWindow()
        {
            this.InitializeComponent();
        }
    }
}
