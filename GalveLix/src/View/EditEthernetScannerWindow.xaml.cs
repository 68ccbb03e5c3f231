/*
 * Code-behind for the Ethernet scanner edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditEthernetScannerWindow : Window
    {
        public EditEthernetScannerWindow()
        {
            this.InitializeComponent();
        }
    }
}
