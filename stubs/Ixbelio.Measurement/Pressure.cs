// Stand-in for the maker's measurement library (Ixbelio.Measurement): pressure units and values.
// Written from its callers in this repository.
using System;
using System.Globalization;
using System.Linq;

namespace Ixbelio.Measurement
{
    public enum PressureType
    {
        Unknown,
        Absolute,
        Gauge,
        Sealed,
        Depth,
        Humidity
    }

    /// <summary>
    /// A pressure unit; its name is the text the units use for it.
    /// </summary>
    public sealed class PressureUnit
    {
        public static readonly PressureUnit Psi = new PressureUnit("psi", 1.0);
        public static readonly PressureUnit Bar = new PressureUnit("bar", 14.503773773);

        private static readonly PressureUnit[] Units = { Psi, Bar };

        private PressureUnit(string name, double psiPerUnit)
        {
            this.Name = name;
            this.PsiPerUnit = psiPerUnit;
        }

        public string Name { get; private set; }

        internal double PsiPerUnit { get; private set; }

        /// <summary>
        /// The unit of the given name (any case), or null.
        /// </summary>
        public static PressureUnit FromName(string name)
        {
            return Units.FirstOrDefault((u) => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public sealed class Pressure
    {
        public Pressure(double value, PressureUnit unit)
        {
            this.Value = value;
            this.Unit = unit;
        }

        public double Value { get; private set; }

        public PressureUnit Unit { get; private set; }

        public Pressure Convert(PressureUnit unit)
        {
            return new Pressure(this.Value * this.Unit.PsiPerUnit / unit.PsiPerUnit, unit);
        }

        /// <summary>
        /// The letter that follows a unit name for a pressure type, as in "psia" or "psig".
        /// </summary>
        public static string TypeChar(PressureType type)
        {
            switch (type)
            {
                case PressureType.Absolute:
                    return "a";
                case PressureType.Gauge:
                    return "g";
                case PressureType.Sealed:
                    return "s";
                case PressureType.Depth:
                    return "d";
                default:
                    return "";
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as Pressure;
            return other != null && other.Value == this.Value && other.Unit == this.Unit;
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode() ^ this.Unit.GetHashCode();
        }

        public override string ToString()
        {
            return this.Value.ToString(CultureInfo.InvariantCulture) + " " + this.Unit.Name;
        }
    }
}
