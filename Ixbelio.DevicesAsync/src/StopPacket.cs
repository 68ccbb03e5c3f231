/*
 * Builds the stop command, using the M3 code for Core.M3 and the C28 code otherwise, with a zeroed
 * payload.
 */
namespace Ixbelio.DevicesAsync
{
    public class StopPacket : CommandPacket
    {
        public StopPacket(Core core)
        {
            if (core == Core.M3)
                Command = CodeM3Stop;
            else
                Command = CodeC28Stop;

            GeneratePayload(0);
            SetCheckSum();
        }
    }
}
