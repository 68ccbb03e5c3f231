/*
 * Builds the start command, using the M3 code for Core.M3 and the C28 code otherwise, with a
 * zeroed payload.
 */
namespace Ixbelio.DevicesAsync
{
    public class StartPacket : CommandPacket
    {
        public StartPacket(Core core)
        {
            if (core == Core.M3)
                Command = CodeM3Start;
            else
                Command = CodeC28Start;

            GeneratePayload(0);
            SetCheckSum();
        }
    }
}
