/*
 * Code-behind for the action result window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class ActionResultWindow : Window
    {
        public ActionResultWindow()
        {
            this.InitializeComponent();
        }
    }
}
