using System.Net;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A unit reached over UDP: its stream is an IPLineStream to the unit's command endpoint.
    /// </summary>
    public interface IEthernetDeviceComm
    {
        LineStream Stream { get; }

        IPEndPoint EndPoint
        {
            get { return ((IPLineStream)this.Stream).RemoteEndPoint; }
        }

        IPAddress IPAddress
        {
            get { return this.EndPoint.Address; }
        }
    }
}
