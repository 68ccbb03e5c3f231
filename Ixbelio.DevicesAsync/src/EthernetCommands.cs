/*
 * Reads and writes a unit's network and PTP settings through the Stream of any
 * IEthernetDeviceComm. EthernetScannerComm, EthernetTransducerComm and EthernetDaqComm all
 * implement that interface, so one set of calls serves all three. Each item is paired with one
 * parser: ParseBool for on/off switches, ParseIP for addresses, ParseInt cast to ushort for ports,
 * ParseMac for hardware addresses, plain ParseInt for PTP values and ParseEnum for the delay
 * mechanism. None of these helpers retries on its own; to repeat a call after a timeout, wrap it
 * in the comm's RepeatAsync.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Read back with Protocol.ParseEnum from the PTPV2DELAY reply.
    /// </summary>
    public enum PtpV2DelayMechanism
    {
        EndToEnd,
        PeerToPeer
    }

    /// <summary>
    /// The network settings of a unit reached over Ethernet, in application or boot mode: each
    /// reader is one GET, each writer one SET. An address of 0.0.0.0 or a port of 0 means "the
    /// sender's".
    /// </summary>
    public static class EthernetCommands
    {
        public static async Task<bool> ReadDynamicIP(IEthernetDeviceComm comm)
        {
            // The DHCP reply is parsed as a boolean, so any text that Protocol.ParseBool rejects
            // ends the read with its exception rather than a default.
            return Protocol.ParseBool(await Protocol.GetAsync(comm.Stream, "DHCP"));
        }

        public static Task SetDynamicIP(IEthernetDeviceComm comm, bool value)
        {
            return Protocol.SetAsync(comm.Stream, "DHCP", value);
        }

        public static async Task<IPAddress> ReadIPAddress(IEthernetDeviceComm comm)
        {
            return Protocol.ParseIP(await Protocol.GetAsync(comm.Stream, "IP"));
        }

        public static Task SetIPAddress(IEthernetDeviceComm comm, IPAddress address)
        {
            return Protocol.SetAsync(comm.Stream, "IP", address);
        }

        public static async Task<IPAddress> ReadSubnetMask(IEthernetDeviceComm comm)
        {
            return Protocol.ParseIP(await Protocol.GetAsync(comm.Stream, "SUBNET"));
        }

        public static Task SetSubnetMask(IEthernetDeviceComm comm, IPAddress address)
        {
            return Protocol.SetAsync(comm.Stream, "SUBNET", address);
        }

        public static async Task<IPAddress> ReadGatewayAddress(IEthernetDeviceComm comm)
        {
            return Protocol.ParseIP(await Protocol.GetAsync(comm.Stream, "GATEWAY"));
        }

        public static Task SetGatewayAddress(IEthernetDeviceComm comm, IPAddress address)
        {
            return Protocol.SetAsync(comm.Stream, "GATEWAY", address);
        }

        public static async Task<ushort> ReadLocalPort(IEthernetDeviceComm comm)
        {
            // The cast keeps only the low 16 bits of the parsed int, so a reply above 65535 wraps
            // instead of failing.
            return (ushort)Protocol.ParseInt(await Protocol.GetAsync(comm.Stream, "LPORT"));
        }

        public static Task SetLocalPort(IEthernetDeviceComm comm, ushort port)
        {
            return Protocol.SetAsync(comm.Stream, "LPORT", port);
        }

        public static async Task<IPAddress> ReadResponseAddress(IEthernetDeviceComm comm)
        {
            // The response settings come as a set of three (RESPIP, RESPBC, RESPPORT), and the
            // stream settings below follow the same pattern (STREAMIP, STREAMBC, STREAMPORT). Each
            // item is read and written on its own, so changing a whole destination takes one SET
            // per item.
            return Protocol.ParseIP(await Protocol.GetAsync(comm.Stream, "RESPIP"));
        }

        public static Task SetResponseAddress(IEthernetDeviceComm comm, IPAddress address)
        {
            return Protocol.SetAsync(comm.Stream, "RESPIP", address);
        }

        public static async Task<bool> ReadResponseBroadcast(IEthernetDeviceComm comm)
        {
            return Protocol.ParseBool(await Protocol.GetAsync(comm.Stream, "RESPBC"));
        }

        public static Task SetResponseBroadcast(IEthernetDeviceComm comm, bool value)
        {
            return Protocol.SetAsync(comm.Stream, "RESPBC", value);
        }

        public static async Task<ushort> ReadResponsePort(IEthernetDeviceComm comm)
        {
            // Like LPORT, this is a ushort cast of the parsed int; a read of 0 is the "sender's
            // port" value described above.
            return (ushort)Protocol.ParseInt(await Protocol.GetAsync(comm.Stream, "RESPPORT"));
        }

        public static Task SetResponsePort(IEthernetDeviceComm comm, ushort port)
        {
            return Protocol.SetAsync(comm.Stream, "RESPPORT", port);
        }

        public static async Task<IPAddress> ReadStreamAddress(IEthernetDeviceComm comm)
        {
            return Protocol.ParseIP(await Protocol.GetAsync(comm.Stream, "STREAMIP"));
        }

        public static Task SetStreamAddress(IEthernetDeviceComm comm, IPAddress address)
        {
            return Protocol.SetAsync(comm.Stream, "STREAMIP", address);
        }

        public static async Task<bool> ReadStreamBroadcast(IEthernetDeviceComm comm)
        {
            return Protocol.ParseBool(await Protocol.GetAsync(comm.Stream, "STREAMBC"));
        }

        public static Task SetStreamBroadcast(IEthernetDeviceComm comm, bool value)
        {
            return Protocol.SetAsync(comm.Stream, "STREAMBC", value);
        }

        public static async Task<ushort> ReadStreamPort(IEthernetDeviceComm comm)
        {
            return (ushort)Protocol.ParseInt(await Protocol.GetAsync(comm.Stream, "STREAMPORT"));
        }

        public static Task SetStreamPort(IEthernetDeviceComm comm, ushort port)
        {
            return Protocol.SetAsync(comm.Stream, "STREAMPORT", port);
        }

        public static async Task<PhysicalAddress> ReadStreamingMacAddress(IEthernetDeviceComm comm)
        {
            // STREAMMAC has both a reader and a writer, while the unit's own MAC below can only be
            // read.
            return Protocol.ParseMac(await Protocol.GetAsync(comm.Stream, "STREAMMAC"));
        }

        public static Task WriteStreamingMacAddress(IEthernetDeviceComm comm, PhysicalAddress mac)
        {
            return Protocol.SetAsync(comm.Stream, "STREAMMAC", mac);
        }

        public static async Task<PhysicalAddress> ReadMacAddress(IEthernetDeviceComm comm)
        {
            return Protocol.ParseMac(await Protocol.GetAsync(comm.Stream, "MAC"));
        }

        public static async Task<int> ReadPtp(IEthernetDeviceComm comm)
        {
            // PTP is read as a plain int rather than a bool, so any number the unit reports is
            // passed through unchanged.
            return Protocol.ParseInt(await Protocol.GetAsync(comm.Stream, "PTP"));
        }

        public static Task SetPtp(IEthernetDeviceComm comm, int value)
        {
            return Protocol.SetAsync(comm.Stream, "PTP", value);
        }

        /// <summary>
        /// Named Get rather than Read, but it is the same single GET and parse as the other
        /// readers.
        /// </summary>
        public static async Task<PtpV2DelayMechanism> GetPtpV2DelayMechanism(IEthernetDeviceComm comm)
        {
            return Protocol.ParseEnum<PtpV2DelayMechanism>(await Protocol.GetAsync(comm.Stream, "PTPV2DELAY"));
        }

        public static Task SetPtpV2DelayMechanism(IEthernetDeviceComm comm, PtpV2DelayMechanism mechanism)
        {
            return Protocol.SetAsync(comm.Stream, "PTPV2DELAY", mechanism);
        }

        public static async Task<int> GetPtpV1SyncInterval(IEthernetDeviceComm comm)
        {
            // Returned exactly as parsed, with no range check on the interval.
            return Protocol.ParseInt(await Protocol.GetAsync(comm.Stream, "PTPV1SYNC"));
        }

        public static Task SetPtpV1SyncInterval(IEthernetDeviceComm comm, int value)
        {
            return Protocol.SetAsync(comm.Stream, "PTPV1SYNC", value);
        }
    }
}
