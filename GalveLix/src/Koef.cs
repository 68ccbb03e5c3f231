/*
 * Base for a device coefficient record addressed by a channel of type T, carrying serial and part
 * numbers. Values move between the device via DeviceComm.RepeatAsync and an XML document whose
 * Coefs root names the Device.
 */
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixbelio.DevicesAsync;

namespace GalveLix
{
	public abstract class Koef<T>
	{
		private static readonly XName _rootXName = "Coefs";
		private static readonly XName _deviceXName = "Device";
		private static readonly XName _serialXName = "SerialNum";
		private static readonly XName _partXName = "PartNum";
		protected string _serialNum;
		protected string _partNum;

		public abstract string Device { get; }

		/// <summary>
		/// Returns an empty string by default; subclasses override the read and write methods for
		/// their device.
		/// </summary>
		public virtual async Task<string> ReadSerialNumber(DeviceComm comm, T chan)
		{
			await Task.Delay(0); // to make async
			return "";
		}

		public virtual async Task<string> ReadPartNumber(DeviceComm comm, T chan)
		{
			await Task.Delay(0); // to make async
			return "";
		}

		public virtual async Task WriteSerialNumber(DeviceComm comm, T chan)
		{
			await Task.Delay(0); // to make async
		}

		public virtual async Task WritePartNumber(DeviceComm comm, T chan)
		{
			await Task.Delay(0); // to make async
		}

		public virtual async Task GetValues(DeviceComm comm, T chan)
		{
			// Serial number is read before part number, each awaited before the next starts.
			_serialNum = await comm.RepeatAsync(() => ReadSerialNumber(comm, chan));
			_partNum = await comm.RepeatAsync(() => ReadPartNumber(comm, chan));
		}

		public virtual async Task SetValues(DeviceComm comm, T chan)
		{
			await comm.RepeatAsync(() => WriteSerialNumber(comm, chan));
			await comm.RepeatAsync(() => WritePartNumber(comm, chan));
		}

		public virtual void ToXml(XDocument doc)
		{
			// Adds the root element, so the document must have no root yet, since XDocument
			// rejects a second root.
			doc.Add(new XElement(_rootXName));
			doc.Root.Add(new XElement(_deviceXName, Device));
			doc.Root.Add(new XElement(_serialXName, _serialNum));
			doc.Root.Add(new XElement(_partXName, _partNum));
		}

		public virtual bool? FromXml(XDocument doc)
		{
			// Returns false with no Device element, null when the record belongs to another device
			// (compared case-insensitively), else true; a missing SerialNum or PartNum leaves that
			// field null.
			string devStr = (string) doc.Root.Element(_deviceXName);
			if (devStr == null) return false;
			if (!devStr.Equals(Device, System.StringComparison.InvariantCultureIgnoreCase)) return null;
			try
			{
			    _serialNum = (string) doc.Root.Element(_serialXName);
			    _partNum = (string) doc.Root.Element(_partXName);
			    return true;
			}
			catch (System.FormatException)
			{
			    return false;
			}
			catch (System.ArgumentException)
			{
			    return false;
			}
		}

		public static string GetIndexXName(string prefix, int ind)
		{
			// For example, prefix "Gain" and ind 2 give "Gain2".
			return string.Format("{0}{1}", prefix, ind);
		}
	}
}
