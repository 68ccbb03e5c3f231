// Stand-in for the maker's communication library (Ixbelio.CommAsync): address formatting.
using System.Linq;
using System.Net.NetworkInformation;

namespace Ixbelio.CommAsync
{
    public static class IPUtilities
    {
        /// <summary>
        /// A MAC address as xx-xx-xx-xx-xx-xx.
        /// </summary>
        public static string ToNiceString(this PhysicalAddress mac)
        {
            return string.Join("-", mac.GetAddressBytes().Select((b) => b.ToString("x2")));
        }
    }
}
