// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Base of every view model and settings object: property change notification and a name.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        private string _name;

        /// <summary>
        /// Raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Display name; for a window view model it is the window title.
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                if (this._name == value)
                {
                    return;
                }
                this._name = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Raises PropertyChanged; with no argument, for the calling member.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
