namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The scanner features that depend on the application firmware version. Each rule is a
    /// minimum version; FirmwareVersion's HasBake and HasMotorPurge call these, and its HasHeater,
    /// HasLinePressure and HasHiLoSpeed compare with the minimums here and in ScannerComm.
    /// </summary>
    public static class ScannerFirmwareVersion
    {
        #region Minimum versions

        internal static readonly FirmwareVersion MinModbusVersion = new FirmwareVersion(1, 2, 0);

        internal static readonly FirmwareVersion MinHeaterVersion = new FirmwareVersion(1, 4, 0);

        /// <summary>
        /// Bake is a heater setting, so it comes after MinHeaterVersion.
        /// </summary>
        internal static readonly FirmwareVersion MinBakeVersion = new FirmwareVersion(1, 5, 0);

        internal static readonly FirmwareVersion MinMotorPurgeVersion = new FirmwareVersion(2, 2, 0);

        internal static readonly FirmwareVersion MinLinePressureVersion = new FirmwareVersion(2, 3, 0);

        internal static readonly FirmwareVersion MinAnalogModeVersion = new FirmwareVersion(2, 5, 0);

        #endregion

        #region Feature tests

        /// <summary>
        /// The Modbus lock can be read and set.
        /// </summary>
        public static bool HasModbus(FirmwareVersion firmware)
        {
            return firmware >= MinModbusVersion;
        }

        /// <summary>
        /// The heater has a bake temperature and time.
        /// </summary>
        public static bool HasBake(FirmwareVersion firmware)
        {
            return firmware >= MinBakeVersion;
        }

        /// <summary>
        /// The purge motor has a pin that can be enabled.
        /// </summary>
        public static bool HasMotorPurge(FirmwareVersion firmware)
        {
            return firmware >= MinMotorPurgeVersion;
        }

        /// <summary>
        /// The scanner can start in ScannerMode.Analog.
        /// </summary>
        public static bool HasAnalogMode(FirmwareVersion firmware)
        {
            return firmware >= MinAnalogModeVersion;
        }

        #endregion
    }
}
