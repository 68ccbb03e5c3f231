/*
 * Code-behind for the device choice panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalveLix.View
{
    public partial class DeviceChoicePanel : UserControl
    {
        public DeviceChoicePanel()
        {
            this.InitializeComponent();
        }
    }
}
