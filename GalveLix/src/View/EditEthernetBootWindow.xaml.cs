/*
 * Code-behind for the Ethernet boot edit window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class EditEthernetBootWindow : Window
    {
        public EditEthernetBootWindow()
        {
            this.InitializeComponent();
        }
    }
}
