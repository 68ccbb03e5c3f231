/*
 * Edit dialog for a transducer reached over Ethernet; the EditViewModel base does the reading,
 * writing and file handling, and this class only supplies TransducerSettings over EthernetSettings
 * plus typed views of them.
 */
using Ixbelio.DevicesAsync;

namespace GalveLix.ViewModel
{
    public class EditEthernetTransducerViewModel : EditViewModel
    {
        public EditEthernetTransducerViewModel(DeviceViewModel device) : base(device) {
            Settings = new TransducerSettings(new EthernetSettings());
        }

        #region Properties
        protected EthernetTransducerComm EthernetTransducerComm
        {
            get {
                return Comm as EthernetTransducerComm;
            }
        }

        public TransducerSettings TransducerSettings
        {
            get {
                return Settings as TransducerSettings;
            }
        }
        #endregion
    }
}
