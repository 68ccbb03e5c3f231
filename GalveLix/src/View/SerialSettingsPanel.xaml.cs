/*
 * Code-behind for the serial settings panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalveLix.View
{
    public partial class SerialSettingsPanel : UserControl
    {
        public SerialSettingsPanel()
        {
            this.InitializeComponent();
        }
    }
}
