// Stand-in for the maker's communication library (Ixbelio.CommAsync): a line stream to a unit
// on an IP network. Written from its callers in this repository.
using System.Net;
using System.Net.NetworkInformation;

namespace Ixbelio.CommAsync
{
    public abstract class IPLineStream : LineStream
    {
        protected IPLineStream(IPEndPoint remoteEndPoint, PhysicalAddress mac, IPAddress localIP)
        {
            this.RemoteEndPoint = remoteEndPoint;
            this.Mac = mac;
            this.LocalIP = localIP;
        }

        /// <summary>
        /// The unit's command endpoint.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; protected set; }

        /// <summary>
        /// The unit's MAC address, as it answered the search.
        /// </summary>
        public PhysicalAddress Mac { get; private set; }

        /// <summary>
        /// The host address the stream talks from.
        /// </summary>
        public IPAddress LocalIP { get; private set; }
    }
}
