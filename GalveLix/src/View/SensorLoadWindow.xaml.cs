/*
 * Code-behind for the sensor load window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class SensorLoadWindow : Window
    {
        public SensorLoadWindow()
        {
            this.InitializeComponent();
        }
    }
}
