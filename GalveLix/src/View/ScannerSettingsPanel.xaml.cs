/*
 * Code-behind for the scanner settings panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalveLix.View
{
    public partial class ScannerSettingsPanel : UserControl
    {
        public ScannerSettingsPanel()
        {
            this.InitializeComponent();
        }
    }
}
