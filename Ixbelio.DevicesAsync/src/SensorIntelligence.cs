namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Where a channel's sensor data comes from. Sent and read by name.
    /// </summary>
    public enum SensorIntelligence
    {
        /// <summary>
        /// Set up from the PC: coefficients or parameters written into the unit by this program.
        /// </summary>
        PC,

        /// <summary>
        /// An intelligent sensor or channel that holds its own set-up; the program does not offer
        /// to load coefficients onto it.
        /// </summary>
        Intelligent
    }
}
