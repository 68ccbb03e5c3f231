/*
 * Code-behind for the device settings panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalveLix.View
{
    public partial class DeviceSettingsPanel : UserControl
    {
        public DeviceSettingsPanel()
        {
            this.InitializeComponent();
        }
    }
}
