/*
 * Settings contract for a device: written to and read from XML, sent over a DeviceComm, checked,
 * and initialized asynchronously.
 */
namespace GalveLix
{
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Ixbelio.DevicesAsync;

    public interface IDeviceSettings
    {
        void ToXml(XDocument doc);
        bool? FromXml(XDocument doc);
        Task<bool> SetSettings(DeviceComm comm);
        bool VerifySettings();
        Task InitializeAsync(DeviceComm comm);
    }
}
