/*
 * Builds the system reset command, the same for both cores, with a zeroed payload.
 */
namespace Ixbelio.DevicesAsync
{
    public class ResetPacket : CommandPacket
    {
        public ResetPacket()
        {
            Command = CodeSysReset;
            GeneratePayload(0);
            SetCheckSum();
        }
    }
}
