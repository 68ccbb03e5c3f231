using System;
using System.Globalization;
using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The kind of sensor on a DAQ channel: its class, pressure type, intelligence and coefficient
    /// map. On the wire it is one value "Class,PressureType,Intelligence,Map" with the enums by
    /// name, for example "Pressure,Absolute,PC,1"; an unknown intelligence or map is left empty
    /// ("Voltage,Unknown,,"), and a unit that reports only the basic type may send
    /// "Class,PressureType" alone.
    /// </summary>
    public struct SensorType
    {
        /// <summary>
        /// What a unit answers for the detailed type of a channel that reports none.
        /// </summary>
        internal const string None = "NONE";

        public SensorType(SensorClass sensorClass, PressureType pressureType, SensorIntelligence? intelligence = null, int? map = null)
        {
            this.Class = sensorClass;
            this.PressureType = pressureType;
            this.Intelligence = intelligence;
            this.Map = map;
        }

        public SensorClass Class { get; private set; }

        public PressureType PressureType { get; private set; }

        /// <summary>
        /// Null when the unit did not say (firmware that reports only the basic type).
        /// </summary>
        public SensorIntelligence? Intelligence { get; private set; }

        /// <summary>
        /// The coefficient layout (for pressure sensors 0 gives 66 coefficients, 1 gives 74); null
        /// when the unit did not say.
        /// </summary>
        public int? Map { get; private set; }

        /// <summary>
        /// The display text: "Voltage" for a voltage channel; otherwise the class, then for pressure
        /// and analog sensors the pressure type, then a 3-character map suffix " M" + digit (" M-"
        /// with no map, " M?" for a map outside 0-9) that the channel list drops, for example
        /// "Pressure Absolute M1" or "Rtd M0".
        /// </summary>
        public override string ToString()
        {
            if (this.Class == SensorClass.Voltage)
            {
                return "Voltage";
            }
            var text = this.Class.ToString();
            if ((this.Class == SensorClass.Pressure || this.Class == SensorClass.Analog) && this.PressureType != PressureType.Unknown)
            {
                text += " " + this.PressureType;
            }
            char map;
            if (this.Map == null)
            {
                map = '-';
            }
            else if (this.Map.Value >= 0 && this.Map.Value <= 9)
            {
                map = (char)('0' + this.Map.Value);
            }
            else
            {
                map = '?';
            }
            return text + " M" + map;
        }

        /// <summary>
        /// The wire form, "Class,PressureType,Intelligence,Map".
        /// </summary>
        internal string ToProtocolText()
        {
            return string.Join(",", this.Class, this.PressureType,
                               this.Intelligence == null ? "" : this.Intelligence.Value.ToString(),
                               this.Map == null ? "" : this.Map.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the wire form; the intelligence and map may be empty or left out.
        /// </summary>
        internal static SensorType Parse(string text)
        {
            var parts = text.Trim().Split(',');
            if (parts.Length < 2 || parts.Length > 4)
            {
                throw new FormatException("Not a sensor type: " + text);
            }
            var sensorClass = Protocol.ParseEnum<SensorClass>(parts[0].Trim());
            var pressureType = Protocol.ParseEnum<PressureType>(parts[1].Trim());
            SensorIntelligence? intelligence = null;
            if (parts.Length > 2 && parts[2].Trim().Length > 0)
            {
                intelligence = Protocol.ParseEnum<SensorIntelligence>(parts[2].Trim());
            }
            int? map = null;
            if (parts.Length > 3 && parts[3].Trim().Length > 0)
            {
                map = Protocol.ParseInt(parts[3].Trim());
            }
            return new SensorType(sensorClass, pressureType, intelligence, map);
        }

        /// <summary>
        /// Whether a detailed-type answer says the channel reports no detailed type ("NONE" or
        /// empty).
        /// </summary>
        internal static bool IsNone(string text)
        {
            text = text.Trim();
            return text.Length == 0 || string.Equals(text, None, StringComparison.OrdinalIgnoreCase);
        }
    }
}
