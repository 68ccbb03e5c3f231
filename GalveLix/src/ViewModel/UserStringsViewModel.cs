/*
 * Shows four user strings stored on a device for editing and writes back only those that were
 * changed. InitializeAsync has to be awaited before editing, since it fills the strings from the
 * device. Each read and write is wrapped in RepeatAsync. On confirmation, ContinueAsync switches
 * the device to program mode, writes each flagged string, restores normal mode and closes the
 * view.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System.Threading.Tasks;

namespace GalveLix.ViewModel
{

	public class UserStringsViewModel : OkCancelAsyncViewModel
	{
		public UserStringsViewModel(DeviceViewModel device)
		{
			Device = device;
			Name = "User Strings";
		}

		public async Task InitializeAsync()
		{
			var comm = Device.Comm;

			// Loading assigns the fields directly, so the change flags stay false and no
			// PropertyChanged is raised for the loaded values.
			_string0 = await comm.RepeatAsync(() => comm.ReadUserString(0));
			_string1 = await comm.RepeatAsync(() => comm.ReadUserString(1));
			_string2 = await comm.RepeatAsync(() => comm.ReadUserString(2));
			_string3 = await comm.RepeatAsync(() => comm.ReadUserString(3));
		}

		public DeviceViewModel Device { get; private set; }

		bool _string0Changed;
		string _string0;
		public string String0
		{
			get { return _string0; }
			// A string edited and then set back to its loaded value still counts as changed and is
			// written.
			set { if (_string0 == value) return; _string0 = value; _string0Changed = true; NotifyPropertyChanged(); }
		}

		bool _string1Changed;
		string _string1;
		public string String1
		{
			get { return _string1; }
			set { if (_string1 == value) return; _string1 = value; _string1Changed = true; NotifyPropertyChanged(); }
		}

		bool _string2Changed;
		string _string2;
		public string String2
		{
			get { return _string2; }
			set { if (_string2 == value) return; _string2 = value; _string2Changed = true; NotifyPropertyChanged(); }
		}

		bool _string3Changed;
		string _string3;
		public string String3
		{
			get { return _string3; }
			set { if (_string3 == value) return; _string3 = value; _string3Changed = true; NotifyPropertyChanged(); }
		}

		protected override async Task ContinueAsync()
		{
			var comm = Device.Comm;
			// With no edits, it returns before sending any command to the device.
			if (_string0Changed == false && _string1Changed == false && _string2Changed == false && _string3Changed == false)
				return;
			// Writes happen only between entering program mode and returning to normal mode.
			await comm.RepeatAsync(() => comm.SetProgramMode());
			if (_string0Changed)
				await comm.RepeatAsync(() => comm.WriteUserString(0, String0));
			if (_string1Changed)
				await comm.RepeatAsync(() => comm.WriteUserString(1, String1));
			if (_string2Changed)
				await comm.RepeatAsync(() => comm.WriteUserString(2, String2));
			if (_string3Changed)
				await comm.RepeatAsync(() => comm.WriteUserString(3, String3));
			await comm.RepeatAsync(() => comm.SetNormalMode());
			// The view closes only after every write and the mode switch back have completed.
			CloseViewCommand.Execute(null);
		}
	}
}
