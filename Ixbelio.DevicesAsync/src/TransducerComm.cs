using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The commands of a pressure transducer; its mode and stream format tables are also the DAQ
    /// units'.
    /// </summary>
    public class TransducerComm : DeviceComm
    {
        #region Tables

        /// <summary>
        /// The names of the start-up modes, indexed by DaqMode; a saved settings file holds these.
        /// </summary>
        public static readonly string[] Modes = { "Normal", "Host Controlled" };

        /// <summary>
        /// The names of the stream formats, indexed by DaqStreamFormat; a saved settings file holds
        /// these.
        /// </summary>
        public static readonly string[] StreamFormats = { "Binary", "IENA" };

        #endregion

        protected TransducerComm(LineStream stream, byte address, DeviceType type)
            : base(stream, address, type)
        {
        }

        #region Full scale

        /// <summary>
        /// The full-scale pressure, answered as "value unit" (for example "100 psi").
        /// </summary>
        public async Task<Pressure> ReadFS()
        {
            return Protocol.ParsePressure(await this.GetAsync("FS"));
        }

        #endregion
    }
}
