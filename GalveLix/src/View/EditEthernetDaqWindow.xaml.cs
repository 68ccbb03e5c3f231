/*
 * Code-behind for the Ethernet DAQ edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditEthernetDaqWindow : Window
    {
        public EditEthernetDaqWindow()
        {
            this.InitializeComponent();
        }
    }
}
