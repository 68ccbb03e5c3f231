/*
 * Code-behind for the Ethernet settings panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalveLix.View
{
    public partial class EthernetSettingsPanel : UserControl
    {
        public EthernetSettingsPanel()
        {
            this.InitializeComponent();
        }
    }
}
