/*
 * Builds the units' command lines and turns their replies into values. GetAsync and SetAsync build
 * a line with Command, whose Format writes each argument. QueryAsync sends the line and turns an
 * ERR reply into a DeviceResultException, and ExpectOkAsync further demands an exact OK.
 * ReadTypeAsync connects the stream before its first query. The Parse methods read reply text back
 * in the invariant culture, in the forms Format writes.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The units' text protocol: one command line, one reply line. "GET ITEM [index ...]" answers
    /// the value, "SET ITEM [index ...] value" answers OK, and a refused command answers
    /// "ERR reason". Values are written in the invariant culture: bool as 0/1, dates as
    /// yyyy-MM-dd, MAC addresses as xx-xx-xx-xx-xx-xx, lists comma-separated.
    /// </summary>
    internal static class Protocol
    {
        public const string Ok = "OK";

        public static async Task<string> QueryAsync(LineStream stream, string command)
        {
            var reply = await stream.QueryAsync(command);
            // An ERR reply throws with the command in the message, for example "GET BAUD A: ERR
            // busy".
            if (reply.StartsWith("ERR", StringComparison.Ordinal))
            {
                throw new DeviceResultException(string.Format("{0}: {1}", command, reply));
            }
            return reply;
        }

        public static Task<string> GetAsync(LineStream stream, string item, params object[] indexes)
        {
            return QueryAsync(stream, Command("GET", item, indexes));
        }

        /// <summary>
        /// Sends SET with the indexes and, last, the value.
        /// </summary>
        public static async Task SetAsync(LineStream stream, string item, params object[] indexesAndValue)
        {
            await ExpectOkAsync(stream, Command("SET", item, indexesAndValue));
        }

        public static async Task ExpectOkAsync(LineStream stream, string command)
        {
            var reply = await QueryAsync(stream, command);
            // Only the exact text "OK" passes, so a reply with trailing spaces counts as a
            // failure.
            if (reply != Ok)
            {
                throw new DeviceResultException(string.Format("{0}: {1}", command, reply));
            }
        }

        /// <summary>
        /// Asks which kind of unit answers, after discarding what the line holds, trying again
        /// after timeouts as the stream's Retries allow.
        /// </summary>
        public static async Task<DeviceType> ReadTypeAsync(LineStream stream)
        {
            // ConnectAsync comes first so that each repeated query inside RepeatAsync goes over an
            // open link.
            await stream.ConnectAsync();
            return ParseEnum<DeviceType>(await stream.RepeatAsync(() => GetAsync(stream, "TYPE")));
        }

        public static string Command(string verb, string item, object[] args)
        {
            // Command("SET", "BAUD", [PortSelection.A, 9600]) gives "SET BAUD A 9600", and with no
            // arguments Command("GET", "TYPE", []) gives "GET TYPE".
            return string.Join(" ", new[] { verb, item }.Concat(args.Select(Format)));
        }

        public static string Format(object value)
        {
            // The order of the checks matters. DateTime is IFormattable, so its check must come
            // before that branch. Enums are IFormattable and go out by name, such as "A". A string
            // is IEnumerable, hence the exclusion below. Lists are formatted element by element,
            // so [1, 2] becomes "1,2", and null becomes "".
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            if (value is PhysicalAddress)
            {
                return ((PhysicalAddress)value).ToNiceString();
            }
            if (value is IFormattable)
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            if (value is IEnumerable && !(value is string))
            {
                return string.Join(",", ((IEnumerable)value).Cast<object>().Select(Format));
            }
            return value == null ? "" : value.ToString();
        }

        public static int ParseInt(string text)
        {
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static double ParseDouble(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static bool ParseBool(string text)
        {
            // Any nonzero integer reads as true, and text that is not an integer throws from
            // int.Parse.
            return ParseInt(text) != 0;
        }

        public static DateTime ParseDate(string text)
        {
            return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static T ParseEnum<T>(string text) where T : struct
        {
            // Case is ignored, so "normal" parses. Numeric text also parses, even to a value the
            // enum does not define.
            return (T)Enum.Parse(typeof(T), text, true);
        }

        public static IPAddress ParseIP(string text)
        {
            return IPAddress.Parse(text);
        }

        public static PhysicalAddress ParseMac(string text)
        {
            // The text is uppercased before parsing, so lowercase hex digits in a reply are read
            // like their uppercase form.
            return PhysicalAddress.Parse(text.ToUpperInvariant());
        }

        /// <summary>
        /// Reads "value unit", as in "15 psi".
        /// </summary>
        public static Pressure ParsePressure(string text)
        {
            text = text.Trim();
            // LastIndexOf takes the last word as the unit: for "15 psi", space is 2, the unit is
            // "psi" and the value is "15". With no space, or when FromName gives null, it throws
            // FormatException.
            var space = text.LastIndexOf(' ');
            var unit = space < 0 ? null : PressureUnit.FromName(text.Substring(space + 1));
            if (unit == null)
            {
                throw new FormatException("Not a pressure: " + text);
            }
            return new Pressure(ParseDouble(text.Substring(0, space)), unit);
        }

        public static double[] ParseDoubles(string text)
        {
            // Empty text gives an empty array instead of failing to parse "". For example, "1.5,2"
            // gives [1.5, 2].
            return text.Length == 0 ? new double[0] : text.Split(',').Select(ParseDouble).ToArray();
        }
    }
}
