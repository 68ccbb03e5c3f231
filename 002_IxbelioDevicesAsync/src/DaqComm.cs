using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The commands of a data-acquisition unit (KDAQ, KIPS) and of the sensors on its channels.
    /// </summary>
    public class DaqComm : TransducerComm
    {
        protected DaqComm(LineStream stream, byte address, DeviceType type)
            : base(stream, address, type)
        {
        }
    }
}
