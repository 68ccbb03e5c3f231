// Stand-in for the maker's communication library (Ixbelio.CommAsync): the host's network
// interfaces and serial ports. Written from its callers in this repository.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ixbelio.CommAsync
{
    public enum InterfaceType
    {
        Ethernet,
        Serial
    }

    /// <summary>
    /// A host interface units can be searched on. ToID gives a text that FromID reads back.
    /// </summary>
    public abstract class InterfaceInfo
    {
        public abstract InterfaceType Type { get; }

        protected abstract string Name { get; }

        public string ToID()
        {
            return this.Type + ":" + this.Name;
        }

        public static InterfaceInfo FromID(string id)
        {
            var parts = id.Split(new[] { ':' }, 2);
            InterfaceType type;
            if (parts.Length != 2 || !Enum.TryParse(parts[0], out type))
            {
                return null;
            }
            if (type == InterfaceType.Serial)
            {
                return new SerialPortInfo(parts[1]);
            }
            IPAddress address;
            return IPAddress.TryParse(parts[1], out address) ? new EthernetNetworkInfo(address, new IPAddress[0]) : null;
        }

        public override string ToString()
        {
            return this.Type + " " + this.Name;
        }
    }

    public class EthernetNetworkInfo : InterfaceInfo
    {
        public EthernetNetworkInfo(IPAddress address, IEnumerable<IPAddress> broadcasts)
        {
            this.Address = address;
            this.Broadcasts = broadcasts.ToList();
        }

        public override InterfaceType Type
        {
            get { return InterfaceType.Ethernet; }
        }

        protected override string Name
        {
            get { return this.Address.ToString(); }
        }

        public IPAddress Address { get; private set; }

        public IEnumerable<IPAddress> Broadcasts { get; private set; }

        /// <summary>
        /// Every IPv4 address of the host's running interfaces, loopback included, each with the
        /// broadcast address of its subnet.
        /// </summary>
        public static IEnumerable<EthernetNetworkInfo> GetLocalIPAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where((n) => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany((n) => n.GetIPProperties().UnicastAddresses)
                .Where((a) => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select((a) => new EthernetNetworkInfo(a.Address, new[] { Broadcast(a.Address, a.IPv4Mask) }))
                .ToList();
        }

        private static IPAddress Broadcast(IPAddress address, IPAddress mask)
        {
            var bytes = address.GetAddressBytes();
            var maskBytes = mask.GetAddressBytes();
            for (var i = 0; i < bytes.Length; ++i)
            {
                bytes[i] |= (byte)~maskBytes[i];
            }
            return new IPAddress(bytes);
        }
    }

    public class SerialPortInfo : InterfaceInfo
    {
        /// <summary>
        /// A port is searched both for a unit running its application and for one in boot mode.
        /// </summary>
        public SerialPortInfo(string portName)
        {
            this.PortName = portName;
            this.HasDevice = true;
            this.HasBootDevice = true;
        }

        public override InterfaceType Type
        {
            get { return InterfaceType.Serial; }
        }

        protected override string Name
        {
            get { return this.PortName; }
        }

        public string PortName { get; private set; }

        public bool HasDevice { get; private set; }

        public bool HasBootDevice { get; private set; }

        public static IEnumerable<SerialPortInfo> FindSerialPorts()
        {
            return SerialPort.GetPortNames().Select((p) => new SerialPortInfo(p)).ToList();
        }
    }
}
