/*
 * Builds the result lists and the two headline messages once, in the constructor; everything
 * exposed afterwards is read-only.
 */
using System.Collections.Generic;
using System.Linq;
using Ixbelio.Framework;

namespace GalveLix.ViewModel
{
    /// <summary>
    /// Which units an action on several units succeeded for and which it failed for.
    /// </summary>
    public class ActionResultViewModel : WindowViewModel
    {
        public ActionResultViewModel(IEnumerable<DeviceViewModel> good, IEnumerable<DeviceViewModel> bad, string action)
        {
            this.Name = "Results";
            // ToList enumerates each sequence exactly once and keeps its own list, so later
            // changes to the caller's source do not show here.
            this.Good = good.ToList();
            this.Bad = bad.ToList();
            // The action text must read as a past participle in both sentences: 3 good units with
            // "updated" give "3 units were updated:". A count of zero still produces a message,
            // for example "0 units could not be updated:".
            this.GoodMessage = string.Format("{0} units were {1}:", this.Good.Count, action);
            this.BadMessage = string.Format("{0} units could not be {1}:", this.Bad.Count, action);
        }

        public List<DeviceViewModel> Good { get; private set; }

        public List<DeviceViewModel> Bad { get; private set; }

        public string GoodMessage { get; private set; }

        public string BadMessage { get; private set; }
    }
}
