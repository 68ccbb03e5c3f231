// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Base of a dialog with OK and Cancel whose OK action is asynchronous. OK awaits
    /// ContinueAsync while CanContinue is true; ContinueAsync decides whether the view closes
    /// (the base implementation closes it).
    /// </summary>
    public abstract class OkCancelAsyncViewModel : WindowViewModel
    {
        protected OkCancelAsyncViewModel()
        {
            this.OkCommand = new RelayCommand(async x => await this.ContinueAsync(), x => this.CanContinue);
            this.CancelCommand = new RelayCommand(x => this.CloseViewCommand.Execute(null));
        }

        /// <summary>
        /// The OK button: awaits ContinueAsync when CanContinue is true.
        /// </summary>
        public ICommand OkCommand { get; }

        /// <summary>
        /// The Cancel button: closes the view.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Whether OK is enabled. True by default.
        /// </summary>
        protected virtual bool CanContinue
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The OK action. The base closes the view; overrides close it themselves.
        /// </summary>
        protected virtual Task ContinueAsync()
        {
            this.CloseViewCommand.Execute(null);
            return Task.CompletedTask;
        }
    }
}
