/*
 * Builds the done command, using the M3 code for Core.M3 and the C28 code otherwise, with a zeroed
 * payload.
 */
namespace Ixbelio.DevicesAsync
{
    public class DonePacket : CommandPacket
    {
        public DonePacket(Core core)
        {
            if (core == Core.M3)
                Command = CodeM3Done;
            else
                Command = CodeC28Done;

            GeneratePayload(0);
            SetCheckSum();
        }
    }
}
