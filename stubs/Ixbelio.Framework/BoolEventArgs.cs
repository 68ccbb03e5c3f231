// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Event data carrying one bool.
    /// </summary>
    public class BoolEventArgs : EventArgs
    {
        public BoolEventArgs(bool value)
        {
            this.Value = value;
        }

        /// <summary>
        /// The value.
        /// </summary>
        public bool Value { get; }
    }
}
