/*
 * Reads and holds the serial number of one DAQ channel's smart sensor. A value starting with
 * character 255 is blanked, and the sensor is marked absent when the reply says it is not a smart
 * sensor.
 */
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;

namespace GalveLix
{
    public class DaqSensorInfo
    {
        int _channelNum;

        public DaqSensorInfo(int channelNum)
        {
            _channelNum = channelNum;
        }

        public async Task InitializeAsync(DaqComm comm)
        {
            SerialNumber = await comm.RepeatAsync(() => { return comm.ReadChannelSerialNum(_channelNum); });
            //if the serial number is empty it'll start with a 255 character
            if (SerialNumber.Length > 0 && SerialNumber[0] == 255)
                SerialNumber = "";

            // Runs after the 255 check, so a blanked serial reaches here as empty and the sensor
            // still counts as present.
            if (SerialNumber.ToLowerInvariant().Contains("not a smart sensor"))
            {
                SerialNumber = "";
                IsPresent = false;
            }
            else
                IsPresent = true;
        }

        public string SerialNumber { get; private set; }
        public bool IsPresent { get; private set; }

        public override string ToString()
        {
            return string.Format("Channel {0}: {1}", _channelNum, SerialNumber);
        }
        
    }
}
