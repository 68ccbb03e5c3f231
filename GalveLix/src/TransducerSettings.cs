using System.Threading.Tasks;
using System.Xml.Linq;
using Ixbelio.DevicesAsync;

namespace GalveLix
{
    /// <summary>
    /// Settings for a transducer: the general device settings and its comm settings, with
    /// changes tracked so only edited values are written back.
    /// </summary>
    public class TransducerSettings : DeviceSettings
    {
        public TransducerSettings(IDeviceSettings commSettings)
            : base(commSettings, new TransducerInfo())
        {
        }

        public override void ToXml(XDocument doc)
        {
            base.ToXml(doc);
            CommSettings.ToXml(doc);
        }

        public override async Task<bool> SetSettings(DeviceComm comm)
        {
            // Program mode is entered before any setting is written.
            await comm.RepeatAsync(() => comm.SetProgramMode());
            bool reset = await base.SetSettings(comm);
            reset |= await CommSettings.SetSettings(comm);

            if (reset)
            {
                try
                {
                    await comm.RepeatAsync(() => comm.Reset(4000));
                }
                catch (DeviceResultException)
                {
                    // it may respond in time
                }
            }
            return reset;
        }

        public override bool VerifySettings()
        {
            return base.VerifySettings() && CommSettings.VerifySettings();
        }

        protected override ConfigDeviceType SettingsType => ConfigDeviceType.Transducer;
    }
}
