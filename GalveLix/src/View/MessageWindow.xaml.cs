/*
 * Code-behind for the message window; it only loads its XAML layout.
 */
using System.Windows;

namespace GalveLix.View
{
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            this.InitializeComponent();
        }
    }
}
