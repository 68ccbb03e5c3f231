namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The mode a scanner starts in. The values index ScannerComm.Modes; FutureMode is not a mode
    /// but the first value after the real ones, so a read at or above it is a mode this program
    /// does not know.
    /// </summary>
    public enum ScannerMode
    {
        Normal,
        Analog,
        FutureMode
    }

    /// <summary>
    /// How often a scanner samples the temperature of its modules. The values index
    /// ScannerComm.TemperatureSamplingTimes; EverySampleTime and PerSecond need
    /// ScannerComm.MinNewTempSamplingVersion.
    /// </summary>
    public enum ScannerTemperatureSamplingTime
    {
        EverySampleTime,
        PerSecond,
        PerMinute
    }

    /// <summary>
    /// The packet format a scanner streams in. The values index ScannerComm.StreamFormats; Iena64,
    /// last, needs ScannerComm.MinIena64Version.
    /// </summary>
    public enum ScannerStreamFormat
    {
        Binary,
        Iena,
        Iena8,
        Iena64
    }

    /// <summary>
    /// The time stamp a scanner puts in its stream: a value is an index into
    /// Timestamp.TimestampFormats, which names the formats, and the unit sends and takes that
    /// number.
    /// </summary>
    public enum TimestampFormat
    {
    }
}
