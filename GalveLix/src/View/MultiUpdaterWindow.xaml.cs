using System.Windows;
using GalveLix.ViewModel;

namespace GalveLix.View
{
    public partial class MultiUpdaterWindow : Window
    {
        public MultiUpdaterWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// In multi-device mode the update starts as soon as the window is shown; in single mode
        /// it starts from the OK button (file choice).
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MultiUpdaterViewModel;
            if (vm != null && !vm.Single)
            {
                await vm.StartMultiUpdateAsync();
            }
        }
    }
}
