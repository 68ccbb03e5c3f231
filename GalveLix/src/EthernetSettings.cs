/*
 * Holds a device's Ethernet settings as a bindable view model: addressing, local port, where
 * responses and streamed data are sent, an optional static streaming MAC, and PTP options.
 * InitializeAsync loads each value from the device and assigns the backing fields directly, so
 * loaded values are not marked as changed. Property setters, which FromXml also goes through,
 * store a new value, set that setting's changed flag and raise change notifications, including for
 * the derived Manual and StaticMacEnabled properties. SetSettings then writes only the groups
 * whose flags are set. VerifySettings checks a static address against its subnet, and ToXml and
 * FromXml save and restore the values under one Ethernet element.
 */
namespace GalveLix {
    using Ixbelio.DevicesAsync;
    using Ixbelio.Framework;
    using Ixbelio.WpfControls;
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    public class EthernetSettings : BaseViewModel, IDeviceSettings {
        /// <summary>
        /// Stands for "no static streaming MAC". InitializeAsync turns StreamToMac on only when the
        /// MAC it reads differs from this value, and SetSettings writes this value to clear the
        /// MAC.
        /// </summary>
        private static readonly PhysicalAddress ZeroMac = PhysicalAddress.Parse("00-00-00-00-00-00");
        /// <summary>
        /// Element names for ToXml and FromXml. ToXml writes the children in declaration order, but
        /// FromXml looks each one up by name, so the order of elements in a file does not matter
        /// when reading.
        /// </summary>
        private static readonly XName OptionsXName = "Ethernet";
        private static readonly XName AutoIPXName = "AutoIP";
        private static readonly XName IPXName = "IPAddress";
        private static readonly XName SubnetXName = "Subnet";
        private static readonly XName GatewayXName = "Gateway";
        private static readonly XName LocalPortXName = "LocalPort";
        private static readonly XName ResponseToSenderIPXName = "ResponseToSender";
        private static readonly XName ResponseToSenderPortXName = "ResponseToSenderPort";
        private static readonly XName ResponseBroadcastXName = "ResponseBroadcast";
        private static readonly XName ResponseIPXName = "ResponseIP";
        private static readonly XName ResponsePortXName = "ResponsePort";
        private static readonly XName StreamToSenderXName = "StreamToSender";
        private static readonly XName StreamBroadcastXName = "StreamBroadcast";
        private static readonly XName StreamIPXName = "StreamIP";
        private static readonly XName StreamPortXName = "StreamPort";
        private static readonly XName StreamToMacXName = "StreamToMAC";
        private static readonly XName StreamMacXName = "StreamMAC";
        private static readonly XName PtpVersionXName = "PTPVersion";
        private static readonly XName PtpDelayXName = "PTPv2Delay";
        private static readonly XName PtpSyncXName = "PTPv1Sync";

        /// <summary>
        /// Each setting pairs a backing field with a changed flag. Only a property setter, and only
        /// when the new value differs, sets a flag. SetSettings reads the flags to decide which
        /// command groups to send. No shown code clears them.
        /// </summary>
        private bool _autoIPChanged;
        private bool _autoIP;
        private bool _ipChanged;
        private IPAddress _ip;
        private bool _subnetMaskChanged;
        private IPAddress _subnetMask;
        private bool _defaultGatewayChanged;
        private IPAddress _defaultGateway;
        private bool _localPortChanged;
        private int _localPort;
        private bool _responseToSenderIPChanged;
        private bool _responseToSenderIP;
        private bool _responseBroadcastChanged;
        private bool _responseBroadcast;
        private bool _responseIPChanged;
        private IPAddress _responseIP;
        private bool _responseToSenderPortChanged;
        private bool _responseToSenderPort;
        private bool _responsePortChanged;
        private ushort _responsePort;
        private bool _streamToSenderChanged;
        private bool _streamToSender;
        private bool _streamBroadcastChanged;
        private bool _streamBroadcast;
        private bool _streamIPChanged;
        private IPAddress _streamIP;
        private bool _streamPortChanged;
        private ushort _streamPort;
        private bool _streamToMacChanged;
        private bool _streamToMac;
        private bool _streamMacChanged;
        private PhysicalAddress _streamMac;
        private bool _ptpVersionChanged;
        private int _ptpVersion;
        private bool _ptpV2MechanismChanged;
        private PtpV2DelayMechanism _ptpV2Mechanism;
        private bool _ptpV1SyncIntervalChanged;
        private int _ptpV1SyncInterval;

        public EthernetSettings() {

        }

        /// <summary>
        /// Reads every setting from the device one awaited call at a time, each wrapped in
        /// RepeatAsync on the Ethernet stream. The firmware version is read first because it
        /// decides below whether the streaming MAC and PTP commands are read at all. The cast
        /// throws InvalidCastException if comm does not implement IEthernetDeviceComm.
        /// </summary>
        public async Task InitializeAsync(DeviceComm comm) {
            IEthernetDeviceComm ethernetComm = (IEthernetDeviceComm)comm;
            FirmwareVersion firmware = await ethernetComm.Stream.RepeatAsync(() => {
                // We want to avoid locking the stream for
                // too long so we can cancel if the device
                // isn't hooked up to an ethernet stream
                return comm.ReadFirmwareVersion();
            });
            _autoIP = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadDynamicIP(ethernetComm);
            });
            _ip = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadIPAddress(ethernetComm);
            });
            _subnetMask = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadSubnetMask(ethernetComm);
            });
            _defaultGateway = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadGatewayAddress(ethernetComm);
            });

            _localPort = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadLocalPort(ethernetComm);
            });

            _responseIP = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadResponseAddress(ethernetComm);
            });
            _responseBroadcast = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadResponseBroadcast(ethernetComm);
            });

            _responsePort = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadResponsePort(ethernetComm);
            });
            // The device reports "reply to sender" as the wildcard address and port 0, so these
            // modes are derived rather than read. The properties return the fields just assigned.
            _responseToSenderIP = ResponseIP.Equals(IPAddress.Any);
            _responseToSenderPort = ResponsePort == 0;

            _streamIP = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadStreamAddress(ethernetComm);
            });
            _streamBroadcast = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadStreamBroadcast(ethernetComm);
            });
            _streamPort = await ethernetComm.Stream.RepeatAsync(() => {
                return EthernetCommands.ReadStreamPort(ethernetComm);
            });
            _streamToSender = StreamIP.Equals(IPAddress.Any) && _streamPort == 0;

            // Scanners whose firmware is older than MinStreamingMacVersion are not asked for a
            // streaming MAC, so the MAC option is hidden and the MAC is treated as unset. Any
            // other comm type always reads it.
            if ((ethernetComm is ScannerComm) && (firmware < ScannerComm.MinStreamingMacVersion)) {
                HasStreamToMac = false;
                _streamToMac = false;
                _streamMac = ZeroMac;
            } else {
                HasStreamToMac = true;
                _streamMac = await ethernetComm.Stream.RepeatAsync(() => {
                    return EthernetCommands.ReadStreamingMacAddress(ethernetComm);
                });
                _streamToMac = !StreamMac.Equals(ZeroMac);
            }

            // Older scanner firmware is not queried for PTP. Fixed values stand in for the
            // settings, and HasPtpOptions false tells the view to hide them.
            if ((ethernetComm is ScannerComm) && (firmware < ScannerComm.MinPtpOptionsVersion)) {
                _ptpVersion = 2;
                _ptpV2Mechanism = PtpV2DelayMechanism.EndToEnd;
                _ptpV1SyncInterval = 2;

                HasPtpOptions = false;
            } else {
                _ptpVersion = await ethernetComm.Stream.RepeatAsync(() => {
                    return EthernetCommands.ReadPtp(ethernetComm);
                });
                _ptpV2Mechanism = await ethernetComm.Stream.RepeatAsync(() => {
                    return EthernetCommands.GetPtpV2DelayMechanism(ethernetComm);
                });
                _ptpV1SyncInterval = await ethernetComm.Stream.RepeatAsync(() => {
                    return EthernetCommands.GetPtpV1SyncInterval(ethernetComm);
                });

                HasPtpOptions = true;
            }
        }

        public bool HasPtpOptions { get; private set; }

        public IPAddress LocalIP { get; private set; }

        public bool HasStreamToMac { get; private set; }

        /// <summary>
        /// The same setter pattern is used by every settable property: an equal value returns
        /// early, so nothing is flagged and no notification is raised.
        /// </summary>
        public bool AutoIP {
            get { return _autoIP; }
            set {
                if (_autoIP == value) {
                    return;
                }
                _autoIP = value;
                _autoIPChanged = true;
                NotifyPropertyChanged("AutoIP");
            }
        }

        public IPAddress IP {
            get { return _ip; }
            set {
                // IPAddress does not overload ==, so this is a reference comparison. An equal
                // address held in a new instance, such as one from IPAddress.Parse in FromXml,
                // still sets _ipChanged.
                if (_ip == value) {
                    return;
                }
                _ip = value;
                _ipChanged = true;
                NotifyPropertyChanged("IP");
            }
        }

        public IPAddress SubnetMask {
            get { return _subnetMask; }
            set {
                if (_subnetMask == value) {
                    return;
                }
                _subnetMask = value;
                _subnetMaskChanged = true;
                NotifyPropertyChanged("SubnetMask");
            }
        }

        public IPAddress DefaultGateway {
            get { return _defaultGateway; }
            set {
                if (_defaultGateway == value) {
                    return;
                }
                _defaultGateway = value;
                _defaultGatewayChanged = true;
                NotifyPropertyChanged("DefaultGateway");
            }
        }

        public int LocalPort {
            get { return _localPort; }
            set {
                if (_localPort == value) {
                    return;
                }
                _localPort = value;
                _localPortChanged = true;
                NotifyPropertyChanged("LocalPort");
            }
        }

        /// <summary>
        /// ManualResponseIP is computed from this value and ResponseBroadcast, so it is notified
        /// here too.
        /// </summary>
        public bool ResponseToSenderIP {
            get { return _responseToSenderIP; }
            set {
                if (_responseToSenderIP == value) {
                    return;
                }
                _responseToSenderIP = value;
                _responseToSenderIPChanged = true;
                NotifyPropertyChanged("ResponseToSenderIP");
                NotifyPropertyChanged("ManualResponseIP");
            }
        }

        public bool ResponseBroadcast {
            get { return _responseBroadcast; }
            set {
                if (_responseBroadcast == value) {
                    return;
                }
                _responseBroadcast = value;
                _responseBroadcastChanged = true;
                NotifyPropertyChanged("ResponseBroadcast");
                NotifyPropertyChanged("ManualResponseIP");
            }
        }

        public IPAddress ResponseIP {
            get { return _responseIP; }
            set {
                if (_responseIP == value) {
                    return;
                }
                _responseIP = value;
                _responseIPChanged = true;
                NotifyPropertyChanged("ResponseIP");
            }
        }

        /// <summary>
        /// ManualResponsePort is notified here for a binding. No property of that name is declared
        /// in this class.
        /// </summary>
        public bool ResponseToSenderPort {
            get { return _responseToSenderPort; }
            set {
                if (_responseToSenderPort == value) {
                    return;
                }
                _responseToSenderPort = value;
                _responseToSenderPortChanged = true;
                NotifyPropertyChanged("ResponseToSenderPort");
                NotifyPropertyChanged("ManualResponsePort");
            }
        }

        public ushort ResponsePort {
            get { return _responsePort; }
            set {
                if (_responsePort == value) {
                    return;
                }
                _responsePort = value;
                _responsePortChanged = true;
                NotifyPropertyChanged("ResponsePort");
            }
        }

        /// <summary>
        /// Flips the derived ManualStreamEndPoint and StaticMacEnabled, which read this value. It
        /// leaves StreamToMac as it is. SetSettings ignores StreamToMac in sender mode and writes
        /// the unset MAC instead.
        /// </summary>
        public bool StreamToSender {
            get { return _streamToSender; }
            set {
                if (_streamToSender == value) {
                    return;
                }
                _streamToSender = value;
                _streamToSenderChanged = true;
                NotifyPropertyChanged("StreamToSender");
                NotifyPropertyChanged("ManualStreamEndPoint");
                NotifyPropertyChanged("StaticMacEnabled");
            }
        }

        /// <summary>
        /// Turning broadcast on also turns StreamToMac off through its setter, which sets
        /// _streamToMacChanged if it was on. Turning broadcast off does not restore StreamToMac.
        /// </summary>
        public bool StreamBroadcast {
            get { return _streamBroadcast; }
            set {
                if (_streamBroadcast == value) {
                    return;
                }
                _streamBroadcast = value;
                _streamBroadcastChanged = true;
                NotifyPropertyChanged("StreamBroadcast");
                NotifyPropertyChanged("ManualStreamEndPoint");
                NotifyPropertyChanged("StaticMacEnabled");
                if (_streamBroadcast) {
                    StreamToMac = false;
                }
            }
        }

        public IPAddress StreamIP {
            get { return _streamIP; }
            set {
                if (_streamIP == value) {
                    return;
                }
                _streamIP = value;
                _streamIPChanged = true;
                NotifyPropertyChanged("StreamIP");
            }
        }

        public ushort StreamPort {
            get { return _streamPort; }
            set {
                if (_streamPort == value) {
                    return;
                }
                _streamPort = value;
                _streamPortChanged = true;
                NotifyPropertyChanged("StreamPort");
            }
        }

        public bool StreamToMac {
            get { return _streamToMac; }
            set {
                if (_streamToMac == value) {
                    return;
                }
                _streamToMac = value;
                _streamToMacChanged = true;
                NotifyPropertyChanged("StreamToMac");
            }
        }

        public PhysicalAddress StreamMac {
            get { return _streamMac; }
            set {
                // PhysicalAddress does not overload ==, so a parsed MAC equal to the current one
                // still counts as a change.
                if (_streamMac == value) {
                    return;
                }
                _streamMac = value;
                _streamMacChanged = true;
                NotifyPropertyChanged("StreamMac");
            }
        }

        public int PtpVersion {
            get { return _ptpVersion; }
            set {
                if (_ptpVersion == value) {
                    return;
                }
                _ptpVersion = value;
                _ptpVersionChanged = true;
                NotifyPropertyChanged("PtpVersion");
            }
        }

        public PtpV2DelayMechanism PtpV2Mechanism {
            get { return _ptpV2Mechanism; }
            set {
                if (_ptpV2Mechanism == value) {
                    return;
                }
                _ptpV2Mechanism = value;
                _ptpV2MechanismChanged = true;
                NotifyPropertyChanged("PtpV2Mechanism");
            }
        }

        public int PtpV1SyncInterval {
            get { return _ptpV1SyncInterval; }
            set {
                if (_ptpV1SyncInterval == value) {
                    return;
                }
                _ptpV1SyncInterval = value;
                _ptpV1SyncIntervalChanged = true;
                NotifyPropertyChanged("PtpV1SyncInterval");
            }
        }

        /// <summary>
        /// True only when the response target is neither the sender nor broadcast. For example,
        /// both false gives true, and the view then offers a typed-in response address.
        /// </summary>
        public bool ManualResponseIP {
            get { return !ResponseToSenderIP && !ResponseBroadcast; }
        }

        public bool ManualStreamEndPoint {
            get { return !StreamToSender && !StreamBroadcast; }
        }

        /// <summary>
        /// Offers the static MAC only when streaming goes to a typed-in endpoint and the firmware
        /// has the MAC command (HasStreamToMac from InitializeAsync).
        /// </summary>
        public bool StaticMacEnabled {
            get {
                return ManualStreamEndPoint && HasStreamToMac;
            }
        }

        /// <summary>
        /// Adds an Ethernet element holding the current in-memory values, edited or not, under
        /// doc.Root, which must exist. Addresses and the MAC are written as their string form, and
        /// the enum as its name, which is the form FromXml parses back.
        /// </summary>
        public void ToXml(XDocument doc) {
            XElement node = new XElement(OptionsXName,
            new XElement(AutoIPXName, AutoIP),
            new XElement(IPXName, IP),
            new XElement(SubnetXName, SubnetMask),
            new XElement(GatewayXName, DefaultGateway),
            new XElement(LocalPortXName, LocalPort),
            new XElement(ResponseToSenderIPXName, ResponseToSenderIP),
            new XElement(ResponseToSenderPortXName, ResponseToSenderPort),
            new XElement(ResponseBroadcastXName, ResponseBroadcast),
            new XElement(ResponseIPXName, ResponseIP),
            new XElement(ResponsePortXName, ResponsePort),
            new XElement(StreamToSenderXName, StreamToSender),
            new XElement(StreamBroadcastXName, StreamBroadcast),
            new XElement(StreamIPXName, StreamIP),
            new XElement(StreamPortXName, StreamPort),
            new XElement(StreamToMacXName, StreamToMac),
            new XElement(StreamMacXName, StreamMac),
            new XElement(PtpVersionXName, PtpVersion),
            new XElement(PtpDelayXName, PtpV2Mechanism),
            new XElement(PtpSyncXName, PtpV1SyncInterval)
            );
            doc.Root.Add(node);
        }

        /// <summary>
        /// Returns false when there is no Ethernet element or when a value is missing or
        /// unparsable, and true otherwise. The shown code never returns null. Values go through the
        /// setters, so they raise notifications and set changed flags. A failure partway leaves the
        /// properties already assigned in place.
        /// </summary>
        public bool? FromXml(XDocument doc) {
            var optionsNode = doc.Root.Element(OptionsXName);
            if (optionsNode == null) {
                return false;
            }
            try {
                // A missing element makes the explicit XElement cast or IPAddress.Parse throw
                // ArgumentNullException. That type derives from ArgumentException, so the catch
                // below turns it into false. A bad enum name from Enum.Parse ends the same way.
                AutoIP = (bool)optionsNode.Element(AutoIPXName);
                IP = IPAddress.Parse((string)optionsNode.Element(IPXName));
                SubnetMask = IPAddress.Parse((string)optionsNode.Element(SubnetXName));
                DefaultGateway = IPAddress.Parse((string)optionsNode.Element(GatewayXName));
                LocalPort = (int)optionsNode.Element(LocalPortXName);
                ResponseToSenderIP = (bool)optionsNode.Element(ResponseToSenderIPXName);
                ResponseBroadcast = (bool)optionsNode.Element(ResponseBroadcastXName);
                ResponseIP = IPAddress.Parse((string)optionsNode.Element(ResponseIPXName));
                // XElement has no ushort conversion, so the value is read as uint and narrowed. In
                // an unchecked context a value of 70000 becomes 4464 without error.
                ResponsePort = (ushort)(uint)optionsNode.Element(ResponsePortXName);
                StreamToSender = (bool)optionsNode.Element(StreamToSenderXName);
                StreamBroadcast = (bool)optionsNode.Element(StreamBroadcastXName);
                StreamIP = IPAddress.Parse((string)optionsNode.Element(StreamIPXName));
                StreamPort = (ushort)(uint)optionsNode.Element(StreamPortXName);
                StreamToMac = (bool)optionsNode.Element(StreamToMacXName);
                StreamMac = PhysicalAddress.Parse((string)optionsNode.Element(StreamMacXName));
                PtpVersion = (int)optionsNode.Element(PtpVersionXName);
                PtpV2Mechanism = (PtpV2DelayMechanism)Enum.Parse(typeof(PtpV2DelayMechanism), (string)optionsNode.Element(PtpDelayXName));
                PtpV1SyncInterval = (int)optionsNode.Element(PtpSyncXName);
            } catch (FormatException) {
                return false;
            } catch (ArgumentException) {
                return false;
            }
            // Read separately so that a file without this element still loads. Any failure falls
            // back to the same rule InitializeAsync uses: port 0 means reply to the sender's port.
            try {
                ResponseToSenderPort = (bool)optionsNode.Element(ResponseToSenderPortXName);
            } catch (Exception) {
                ResponseToSenderPort = ResponsePort == 0;
            }
            return true;
        }

        /// <summary>
        /// Sends only the groups that have a changed flag set, in a fixed order: addressing, local
        /// port, response target, stream target, then PTP. Returns true if any group was written
        /// and false if nothing was sent. The mode booleans are read from the backing fields, so
        /// the current values are sent rather than the ones loaded from the device.
        /// </summary>
        public async Task<bool> SetSettings(DeviceComm comm) {
            IEthernetDeviceComm ethernetComm = (IEthernetDeviceComm)comm;
            bool reset = false;
            if (_autoIPChanged || _ipChanged || _subnetMaskChanged || _defaultGatewayChanged) {
                reset = true;
                // With automatic addressing on, only the dynamic flag is sent. The static IP,
                // subnet and gateway are left as they are on the device.
                if (_autoIP) {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetDynamicIP(ethernetComm, true);
                    });
                } else {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetDynamicIP(ethernetComm, false);
                    });
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetIPAddress(ethernetComm, IP);
                    });
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetSubnetMask(ethernetComm, SubnetMask);
                    });
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetGatewayAddress(ethernetComm, DefaultGateway);
                    });
                }
            }
            if (_localPortChanged) {
                reset = true;
                await ethernetComm.Stream.RepeatAsync(() => {
                    // LocalPort is an int and is narrowed without a range check. For example,
                    // 65536 wraps to 0.
                    return EthernetCommands.SetLocalPort(ethernetComm, (ushort)LocalPort);
                });
            }
            if (_responseToSenderIPChanged || _responseToSenderPortChanged || _responseBroadcastChanged || _responseIPChanged || _responsePortChanged) {
                reset = true;
                // Sender takes precedence over broadcast, and broadcast over a typed-in address.
                // If both flags are true, only the wildcard address is written. The port is
                // written in every case, with 0 meaning the sender's port.
                if (_responseToSenderIP) {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetResponseAddress(ethernetComm, IPAddress.Any);
                    });
                } else if (_responseBroadcast) {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetResponseBroadcast(ethernetComm, true);
                    });
                } else {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetResponseAddress(ethernetComm, ResponseIP);
                    });
                }

                if (_responseToSenderPort) {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetResponsePort(ethernetComm, 0);
                    });
                } else {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetResponsePort(ethernetComm, ResponsePort);
                    });
                }
            }
            // Every branch ends by writing a MAC where the firmware has the command, so the static
            // MAC is cleared whenever streaming goes to the sender or to broadcast.
            if (_streamToSenderChanged || _streamBroadcastChanged || _streamIPChanged || _streamPortChanged || _streamMacChanged || _streamToMacChanged) {
                reset = true;
                // Writes the same wildcard address and port 0 that InitializeAsync reads back as
                // StreamToSender. Broadcast mode keeps the configured StreamPort.
                if (_streamToSender) {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetStreamAddress(ethernetComm, IPAddress.Any);
                    });
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetStreamPort(ethernetComm, 0);
                    });
                    if (HasStreamToMac) {
                        await ethernetComm.Stream.RepeatAsync(() => {
                            return EthernetCommands.WriteStreamingMacAddress(ethernetComm, ZeroMac);
                        });
                    }
                } else if (_streamBroadcast) {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetStreamBroadcast(ethernetComm, true);
                    });
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetStreamPort(ethernetComm, StreamPort);
                    });
                    if (HasStreamToMac) {
                        await ethernetComm.Stream.RepeatAsync(() => {
                            return EthernetCommands.WriteStreamingMacAddress(ethernetComm, ZeroMac);
                        });
                    }
                } else {
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetStreamAddress(ethernetComm, StreamIP);
                    });
                    await ethernetComm.Stream.RepeatAsync(() => {
                        return EthernetCommands.SetStreamPort(ethernetComm, StreamPort);
                    });
                    if (HasStreamToMac) {
                        await ethernetComm.Stream.RepeatAsync(() => {
                            return EthernetCommands.WriteStreamingMacAddress(ethernetComm, (StreamToMac && !StreamIP.Equals(IPAddress.Broadcast)) ? StreamMac : ZeroMac);
                        });
                    }
                }
            }
            // Each PTP value has its own flag, so changing one PTP setting sends only that
            // command. HasPtpOptions is not consulted here.
            if (_ptpVersionChanged) {
                reset = true;
                await ethernetComm.Stream.RepeatAsync(() => {
                    return EthernetCommands.SetPtp(ethernetComm, PtpVersion);
                });
            }
            if (_ptpV2MechanismChanged) {
                reset = true;
                await ethernetComm.Stream.RepeatAsync(() => {
                    return EthernetCommands.SetPtpV2DelayMechanism(ethernetComm, PtpV2Mechanism);
                });
            }
            if (_ptpV1SyncIntervalChanged) {
                reset = true;
                await ethernetComm.Stream.RepeatAsync(() => {
                    return EthernetCommands.SetPtpV1SyncInterval(ethernetComm, PtpV1SyncInterval);
                });
            }
            return reset;
        }

        /// <summary>
        /// Checks only a static address, and only its IPv4 form. If a check fails, it shows a modal
        /// error dialog and returns false. With AutoIP on, it always returns true.
        /// </summary>
        public bool VerifySettings() {
            string message = null;
            if (!AutoIP) {
                var ip = BitConverter.ToUInt32(IP.GetAddressBytes(), 0);
                var subnet = BitConverter.ToUInt32(SubnetMask.GetAddressBytes(), 0);
                // First octet 0 is rejected. The next test masks the high nibble of the first
                // octet, and 0xE0 matches first octets 224 to 239.
                if ((ip & 0xFF) == 0) {
                    message = "The static IP address is not valid.  It is a reserved address.";
                } else if ((ip & 0xF0) == 0xE0) {
                    message = "The static IP address is not valid.  It is a multicast address.";
                } else if ((~subnet & ip) == 0x0) {
                    message = "The static IP address is not a valid address on the specified subnetwork.";
                } else if ((subnet | ip) == uint.MaxValue) {
                    message = "The static IP address is not a valid address on the specified subnetwork." +
                        Environment.NewLine + "The IP address is a broadcast address.";
                }
            }

            if (message != null) {
                WindowController.Show(new MessageViewModel(message, "Error", MessageButtons.OK, MessageIcon.Error, false),
                    true);
                return false;
            }
            return true;
        }
    }
}
