namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The kind of unit that answers, running its application or its boot loader. The names are
    /// also the firmware type strings of the FLASH files (FirmwareVersion.DeviceTypeFromString).
    /// </summary>
    public enum DeviceType
    {
        Unknown,
        Scanner,
        Transducer,
        KDaq,
        Kips,
        ScannerBoot,
        TransducerBoot,
        KDaqBoot,
        KipsBoot
    }
}
