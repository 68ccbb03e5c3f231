// Stand-in for the maker's measurement library (Ixbelio.Measurement): temperature units and
// values. Written from its callers in this repository.
using System;
using System.Linq;

namespace Ixbelio.Measurement
{
    public sealed class TemperatureUnit
    {
        public static readonly TemperatureUnit C = new TemperatureUnit("C");
        public static readonly TemperatureUnit F = new TemperatureUnit("F");

        private TemperatureUnit(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The unit of the given name (any case), or null.
        /// </summary>
        public static TemperatureUnit FromName(string name)
        {
            return new[] { C, F }.FirstOrDefault((u) => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public sealed class Temperature
    {
        public Temperature(double value, TemperatureUnit unit)
        {
            this.Value = value;
            this.Unit = unit;
        }

        public double Value { get; private set; }

        public TemperatureUnit Unit { get; private set; }

        public Temperature Convert(TemperatureUnit unit)
        {
            if (unit == this.Unit)
            {
                return this;
            }
            return new Temperature(unit == TemperatureUnit.F ? this.Value * 9 / 5 + 32 : (this.Value - 32) * 5 / 9, unit);
        }
    }
}
