/*
 * Reads one scanner module's serial number, blanking a value that starts with character 255, and
 * derives the module's letter and presence from it.
 */
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;

namespace GalveLix
{
    public class ModuleInfo
    {
        int _moduleNum;

        public ModuleInfo(int moduleNum)
        {
            _moduleNum = moduleNum;
        }

        public async Task InitializeAsync(ScannerComm comm)
        {
            SerialNumber = await comm.RepeatAsync(() => { return comm.ReadModuleSerialNum(_moduleNum); });
            //if the serial number is empty it'll start with a 255 character
            if (SerialNumber.Length > 0 && SerialNumber[0] == 255)
                SerialNumber = "";
        }

        public string SerialNumber { get; private set; }
        /// <summary>
        /// Module 0 maps to 'A', 1 to 'B', and so on.
        /// </summary>
        public char Letter { get { return (char)('A' + _moduleNum); } }
        /// <summary>
        /// SerialNumber is null until InitializeAsync completes, so reading this earlier throws. A
        /// serial containing "missing" in any case marks the module absent.
        /// </summary>
        public bool IsPresent { get { return !SerialNumber.ToLower().Contains("missing"); } }

        public override string ToString()
        {
            return string.Format("Module {0}: {1}", Letter, SerialNumber);
        }
    }
}
