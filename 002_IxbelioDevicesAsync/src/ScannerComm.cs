using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The commands of a pressure scanner (KMPS).
    /// </summary>
    public class ScannerComm : DeviceComm
    {
        protected ScannerComm(LineStream stream, byte address, DeviceType type)
            : base(stream, address, type)
        {
        }
    }
}
