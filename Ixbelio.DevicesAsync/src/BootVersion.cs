using System;
using System.Globalization;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The two copies of the boot loader in flash: A in sector F, B in sector E.
    /// </summary>
    public enum BootLoaderLocation
    {
        BootA,
        BootB
    }

    /// <summary>
    /// A boot loader version and the copy it belongs to. Comparisons use the version only.
    /// ToString gives "BootA 2.0", which Parse reads back.
    /// </summary>
    public class BootVersion
    {
        public BootVersion(BootLoaderLocation location, int version, int subversion)
        {
            this.Location = location;
            this.Version = version;
            this.Subversion = subversion;
        }

        public BootLoaderLocation Location { get; private set; }
        public int Version { get; private set; }
        public int Subversion { get; private set; }

        public static BootVersion Parse(string text)
        {
            var parts = text.Trim().Split(' ', '.');
            if (parts.Length != 3)
            {
                throw new FormatException("Not a boot version: " + text);
            }
            return new BootVersion((BootLoaderLocation)Enum.Parse(typeof(BootLoaderLocation), parts[0], true),
                                   int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}.{2}", this.Location, this.Version, this.Subversion);
        }

        private static int Compare(BootVersion a, BootVersion b)
        {
            var c = a.Version.CompareTo(b.Version);
            return c != 0 ? c : a.Subversion.CompareTo(b.Subversion);
        }

        public static bool operator <(BootVersion a, BootVersion b)
        {
            return Compare(a, b) < 0;
        }

        public static bool operator >(BootVersion a, BootVersion b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <=(BootVersion a, BootVersion b)
        {
            return Compare(a, b) <= 0;
        }

        public static bool operator >=(BootVersion a, BootVersion b)
        {
            return Compare(a, b) >= 0;
        }
    }
}
