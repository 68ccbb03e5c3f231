namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The format of a DAQ unit's data stream. The values index TransducerComm.StreamFormats (the
    /// same table as DaqComm.StreamFormats).
    /// </summary>
    public enum DaqStreamFormat
    {
        /// <summary>
        /// The unit's own binary packets.
        /// </summary>
        Binary,

        /// <summary>
        /// IENA packets, with the key, end and status set by DeviceComm's IENA items.
        /// </summary>
        Iena
    }
}
