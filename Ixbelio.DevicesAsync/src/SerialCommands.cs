namespace Ixbelio.DevicesAsync
{
    public static class SerialCommands
    {
        /// <summary>
        /// The baud rates the units' serial ports can be set to, fastest first.
        /// </summary>
        public static readonly int[] BaudRates = { 115200, 57600, 38400, 19200, 9600 };
    }
}
