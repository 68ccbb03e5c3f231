namespace Ixbelio.DevicesAsync
{
    public static class Timestamp
    {
        /// <summary>
        /// The names of the stream time stamps, indexed by TimestampFormat; a saved settings file
        /// holds these.
        /// </summary>
        public static readonly string[] TimestampFormats = { "None", "Relative", "PTP" };
    }
}
