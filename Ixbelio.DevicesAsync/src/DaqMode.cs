namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The mode a DAQ unit starts in. The values index TransducerComm.Modes. HostControlled is the
    /// highest valid value: a unit whose firmware has no such setting answers a larger number,
    /// which the caller treats as a bad read.
    /// </summary>
    public enum DaqMode
    {
        /// <summary>
        /// Streams on its own after power-up.
        /// </summary>
        Normal,

        /// <summary>
        /// Waits for the host's commands.
        /// </summary>
        HostControlled
    }
}
