/*
 * Code-behind for the Ethernet transducer edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditEthernetTransducerWindow : Window
    {
        public EditEthernetTransducerWindow()
        {
            this.InitializeComponent();
        }
    }
}
