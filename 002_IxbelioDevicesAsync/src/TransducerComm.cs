using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The commands of a pressure transducer; its mode and stream format tables are also the DAQ
    /// units'.
    /// </summary>
    public class TransducerComm : DeviceComm
    {
        protected TransducerComm(LineStream stream, byte address, DeviceType type)
            : base(stream, address, type)
        {
        }
    }
}
