/*
 * Code-behind for the DAQ sensors panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalveLix.View
{
    public partial class DaqSensorsPanel : UserControl
    {
        public DaqSensorsPanel()
        {
            this.InitializeComponent();
        }
    }
}
