using System.Threading.Tasks;

namespace Ixbelio.DevicesAsync
{
    public static class UpdateCommands
    {
        /// <summary>
        /// Makes the unit restart into its boot loader; true when the unit accepted.
        /// </summary>
        public static async Task<bool> StartUpdate(DeviceComm comm)
        {
            try
            {
                await Protocol.ExpectOkAsync(comm.Stream, "BOOT");
                return true;
            }
            catch (DeviceResultException)
            {
                return false;
            }
        }
    }
}
