/*
 * Code-behind for the DAQ settings panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalveLix.View
{
    public partial class DaqSettingsPanel : UserControl
    {
        public DaqSettingsPanel()
        {
            this.InitializeComponent();
        }
    }
}
