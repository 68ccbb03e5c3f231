/*
 * Code-behind for the RTD parameters window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class RtdParamsWindow : Window
    {
        public RtdParamsWindow()
        {
            this.InitializeComponent();
        }
    }
}
