// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System.Threading.Tasks;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Base of a dialog with OK and Cancel whose OK action is synchronous: OK runs Continue while
    /// CanContinue is true; Continue decides whether the view closes (the base implementation
    /// closes it).
    /// </summary>
    public abstract class OkCancelViewModel : OkCancelAsyncViewModel
    {
        protected sealed override Task ContinueAsync()
        {
            this.Continue();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The OK action. The base closes the view; overrides close it themselves.
        /// </summary>
        protected virtual void Continue()
        {
            this.CloseViewCommand.Execute(null);
        }
    }
}
