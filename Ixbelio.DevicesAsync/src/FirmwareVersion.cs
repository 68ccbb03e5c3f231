using System;
using System.Globalization;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// An application firmware version: major.minor.build, an optional subversion letter and the
    /// firmware type. ToString gives "Type 1.2.3a", which Parse reads back.
    /// </summary>
    public struct FirmwareVersion
    {
        public FirmwareVersion(ushort major, ushort minor, ushort build, char subversion = '\0', string appType = "")
        {
            this.Major = major;
            this.Minor = minor;
            this.Build = build;
            // An erased or blank subversion byte means there is none.
            this.Subversion = char.IsAsciiLetterOrDigit(subversion) ? subversion : '\0';
            this.AppType = appType ?? "";
        }

        public ushort Major { get; private set; }
        public ushort Minor { get; private set; }
        public ushort Build { get; private set; }
        public char Subversion { get; private set; }
        public string AppType { get; private set; }

        #region Scanner features

        /// <summary>
        /// Scanner firmware with a module heater (thermostat channel and temperature).
        /// </summary>
        public bool HasHeater
        {
            get { return this >= ScannerFirmwareVersion.MinHeaterVersion; }
        }

        public bool HasBake
        {
            get { return ScannerFirmwareVersion.HasBake(this); }
        }

        public bool HasMotorPurge
        {
            get { return ScannerFirmwareVersion.HasMotorPurge(this); }
        }

        /// <summary>
        /// Scanner firmware with the line pressure settings (maximum line and enclosure pressures,
        /// solenoid slide pressure, enclosure vent, calibration input).
        /// </summary>
        public bool HasLinePressure
        {
            get { return this >= ScannerFirmwareVersion.MinLinePressureVersion; }
        }

        /// <summary>
        /// Scanner firmware with a high and a low speed; it came with the rate lists, so it needs
        /// ScannerComm.MinSamplingListVersion.
        /// </summary>
        public bool HasHiLoSpeed
        {
            get { return this >= ScannerComm.MinSamplingListVersion; }
        }

        #endregion

        public static DeviceType DeviceTypeFromString(string type)
        {
            DeviceType result;
            return Enum.TryParse(type, true, out result) ? result : DeviceType.Unknown;
        }

        public static FirmwareVersion Parse(string text)
        {
            text = text.Trim();
            var space = text.LastIndexOf(' ');
            var type = space < 0 ? "" : text.Substring(0, space);
            var numbers = text.Substring(space + 1);
            var sub = '\0';
            if (numbers.Length > 0 && char.IsLetter(numbers[numbers.Length - 1]))
            {
                sub = numbers[numbers.Length - 1];
                numbers = numbers.Substring(0, numbers.Length - 1);
            }
            var parts = numbers.Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException("Not a firmware version: " + text);
            }
            return new FirmwareVersion(ushort.Parse(parts[0], CultureInfo.InvariantCulture), ushort.Parse(parts[1], CultureInfo.InvariantCulture),
                                       ushort.Parse(parts[2], CultureInfo.InvariantCulture), sub, type);
        }

        public override string ToString()
        {
            var number = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}{3}", this.Major, this.Minor, this.Build,
                                       this.Subversion == '\0' ? "" : this.Subversion.ToString());
            return string.IsNullOrEmpty(this.AppType) ? number : this.AppType + " " + number;
        }

        /// <summary>
        /// Orders by the numbers and then the subversion letter; the type is not compared.
        /// </summary>
        private static int Compare(FirmwareVersion a, FirmwareVersion b)
        {
            var c = a.Major.CompareTo(b.Major);
            if (c == 0)
            {
                c = a.Minor.CompareTo(b.Minor);
            }
            if (c == 0)
            {
                c = a.Build.CompareTo(b.Build);
            }
            return c != 0 ? c : a.Subversion.CompareTo(b.Subversion);
        }

        public static bool operator ==(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) == 0 && a.AppType == b.AppType;
        }

        public static bool operator !=(FirmwareVersion a, FirmwareVersion b)
        {
            return !(a == b);
        }

        public static bool operator <(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) < 0;
        }

        public static bool operator >(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <=(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) <= 0;
        }

        public static bool operator >=(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) >= 0;
        }

        public override bool Equals(object obj)
        {
            return obj is FirmwareVersion && this == (FirmwareVersion)obj;
        }

        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }
    }
}
