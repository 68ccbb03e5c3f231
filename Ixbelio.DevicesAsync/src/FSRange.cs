using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// One span of a sensor or channel: its lower and upper ends (in the sensor's pressure unit,
    /// or in volts) and its number, 0 for the first ("A"), or null when it has none. On the wire it
    /// is "min,max,num" with the number left empty when null, for example "0,100,0" or "0,5,".
    /// </summary>
    public class FSRange
    {
        public FSRange(double min, double max, int? num)
        {
            this.Min = min;
            this.Max = max;
            this.Num = num;
        }

        public double Min { get; private set; }

        public double Max { get; private set; }

        public int? Num { get; private set; }

        internal string ToProtocolText()
        {
            return string.Join(",", Protocol.Format(this.Min), Protocol.Format(this.Max), this.Num == null ? "" : Protocol.Format(this.Num.Value));
        }

        internal static FSRange Parse(string text)
        {
            var parts = text.Trim().Split(',');
            if (parts.Length < 2 || parts.Length > 3)
            {
                throw new FormatException("Not a range: " + text);
            }
            int? num = null;
            if (parts.Length > 2 && parts[2].Trim().Length > 0)
            {
                num = Protocol.ParseInt(parts[2].Trim());
            }
            return new FSRange(Protocol.ParseDouble(parts[0]), Protocol.ParseDouble(parts[1]), num);
        }
    }

    /// <summary>
    /// The spans of a sensor or channel and the number of the active one (null when not known).
    /// On the wire it is "active;min,max,num;min,max,num..." with the active number left empty
    /// when null, for example "1;0,100,0;0,500,1", or just "0" with no spans.
    /// </summary>
    public class FSRangeList
    {
        public FSRangeList(int? active, List<FSRange> spans)
        {
            this.Active = active;
            this.Spans = spans ?? new List<FSRange>();
        }

        /// <summary>
        /// The number of the span in use, or null when not known.
        /// </summary>
        public int? Active { get; private set; }

        public List<FSRange> Spans { get; private set; }

        internal static FSRangeList Parse(string text)
        {
            var parts = text.Trim().Split(';');
            int? active = null;
            if (parts[0].Trim().Length > 0)
            {
                active = Protocol.ParseInt(parts[0].Trim());
            }
            var spans = parts.Skip(1).Where((p) => p.Trim().Length > 0).Select(FSRange.Parse).ToList();
            return new FSRangeList(active, spans);
        }
    }
}
