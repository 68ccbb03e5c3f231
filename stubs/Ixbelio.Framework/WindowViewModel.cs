// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System;
using System.Windows.Input;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Base of a view model shown in a window. It holds no WPF type: closing is requested through
    /// CloseRequested, which WindowController turns into Window.Close.
    /// </summary>
    public abstract class WindowViewModel : BaseViewModel
    {
        protected WindowViewModel()
        {
            this.CloseViewCommand = new RelayCommand(x => this.RequestClose());
        }

        /// <summary>
        /// Raised once the view model has been closed (after its window closed).
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Raised by CloseViewCommand; the window shown for this view model closes itself on it.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Closes the view.
        /// </summary>
        public ICommand CloseViewCommand { get; }

        /// <summary>
        /// Called when the window has closed (sender is the window); raises Closed.
        /// </summary>
        public virtual void CloseViewModel(object sender, EventArgs e)
        {
            this.OnClosed();
        }

        /// <summary>
        /// Raises Closed.
        /// </summary>
        protected virtual void OnClosed()
        {
            this.Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks the window to close; a view model that has no window is closed at once.
        /// </summary>
        private void RequestClose()
        {
            EventHandler handler = this.CloseRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            else
            {
                this.CloseViewModel(this, EventArgs.Empty);
            }
        }
    }
}
