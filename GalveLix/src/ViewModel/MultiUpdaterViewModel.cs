/*
 * Updates the firmware of one device or of a list of devices, one device at a time. CreateUpdaters
 * gives each entry an UpdaterViewModel wired to UpdateEnded, SetNextDevice moves Device along the
 * list, and UpdateAsync starts the update on the current device. When an update ends, UpdateEnded
 * records the result, disposes the device's stream, and then either starts the next device or
 * shows the results and closes. In single mode the file is chosen in GetHexFile when the user
 * continues; in multi mode each entry brings its own HexFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;


namespace GalveLix.ViewModel
{
	public class MultiUpdaterViewModel : OkCancelAsyncViewModel
	{
		protected DeviceViewModel _device;
		private bool _updating;
		private List<DeviceViewModel> _goodDevices = new List<DeviceViewModel>();
		private List<DeviceViewModel> _badDevices = new List<DeviceViewModel>();
		/// <summary>
		/// Starts at -1 so that the first SetNextDevice call lands on index 0. It is only ever
		/// incremented.
		/// </summary>
		private int _deviceNum = -1;

		
		/// <summary>
		/// Single mode passes a null HexFile because the file is picked later, in ContinueAsync.
		/// Device is selected here so that Name can read its serial number.
		/// </summary>
		public MultiUpdaterViewModel(DeviceViewModel device)
		{
			this.Devices = new List<Tuple<HexFile, DeviceViewModel>>
			{
				new Tuple<HexFile, DeviceViewModel>(null, device)
			};
			this.Single = true;

			CreateUpdaters();
			SetNextDevice();

			this.Name = string.Format("GalveLix - Updating {0}", Device.SerialNumber);
			Updated = false;
		}

		public MultiUpdaterViewModel(IList<Tuple<HexFile, DeviceViewModel>> devices)
		{
			this.Devices = devices;
			this.Single = false;

			this.Name = string.Format("GalveLix - Updating {0} devices", Devices.Count);
			Updated = false;
		}

		
		public bool Updated { get; private set; }

		/// <summary>
		/// Multi mode creates its updaters here rather than in the constructor. On OK the first
		/// device starts and the rest follow through UpdateEnded; on Cancel the view closes without
		/// touching any device.
		/// </summary>
		public async Task StartMultiUpdateAsync()
		{
			if (ConfirmMultiUpdate())
			{
				CreateUpdaters();
				SetNextDevice();

				await UpdateAsync();
			}
			else
			{
				this.CloseViewCommand.Execute(null);
			}
		}

		public bool Single { get; private set; }

		public IList<Tuple<HexFile, DeviceViewModel>> Devices { get; private set; }

		public DeviceViewModel Device
		{
			get { return _device; }
			set
			{
				if (_device == value)
				{
					return;
				}
				_device = value;
				NotifyPropertyChanged("Device");
			}
		}

		public bool Updating
		{
			get { return _updating; }
			set
			{
				if (_updating == value)
				{
					return;
				}
				_updating = value;
				NotifyPropertyChanged("Updating");
			}
		}

		/// <summary>
		/// A null file from GetHexFile or a cancelled confirmation ends here. Otherwise the chosen
		/// file replaces the null that the constructor gave the updater.
		/// </summary>
		protected override async Task ContinueAsync()
		{
			HexFile hexFile = GetHexFile();
			if (hexFile != null && ConfirmUpdate(hexFile))
			{
				Device.Updater.SetHexFile(hexFile);
				await UpdateAsync();
			}
		}

		/// <summary>
		/// Device is still the device that just finished, so it is recorded before SetNextDevice
		/// moves on. With three entries, the third call finds the index at 3, which is not below
		/// Count, so it shows the results instead of starting another update.
		/// </summary>
		private async void UpdateEnded(object sender, UpdaterEventArgs e)
		{
			if (e.Success.Value)
			{
				_goodDevices.Add(Device);
			}
			else
			{
				_badDevices.Add(Device);
			}

			Device.Comm.Stream.Dispose();

			if (SetNextDevice())
			{
				await UpdateAsync();
			}
			else
			{
				WindowController.Show(new ActionResultViewModel(_goodDevices, _badDevices, "updated"), true);
				this.CloseViewCommand.Execute(null);
			}
		}

		private async Task UpdateAsync()
		{
			// Updated is set false only in the constructors, so it stays true once any update has
			// started.
			Updated = true;
			Updating = true;
			await Device.Updater.Updater.UpdateFirmware();
		}

		private bool ConfirmUpdate(HexFile hexFile)
		{
			MessageViewModel message = new MessageViewModel(string.Format("You are about to replace the firmware version {0} with version {1} on device serial number {2}.{3}{3}Once begun, the operation should not be aborted as this may leave the device in an unusable state.{3}{3}Press \"OK\" to continue or \"Cancel\" to abort.",
				Device.Updater.CurrentFirmware, hexFile.AppVersion, Device.SerialNumber, Environment.NewLine), "Confirm firmware update", MessageButtons.OKCancel, MessageIcon.Question, false);
			WindowController.Show(message, true);
			return message.OK;
		}

		/// <summary>
		/// A count of 1 reads "1 device"; any other count gets the plural suffix in both places.
		/// </summary>
		private bool ConfirmMultiUpdate()
		{
			MessageViewModel message = new MessageViewModel(
				string.Format(
					"You are about to replace the firmware on {0} device{1}." + 
					"{2}{2}Once begun, the operation should not be aborted as this may leave the device{1} in an unusable state." + 
					"{2}{2}Press \"OK\" to continue or \"Cancel\" to abort.",
					Devices.Count,
					Devices.Count == 1 ? string.Empty : "s",
					Environment.NewLine), "Confirm firmware update", MessageButtons.OKCancel, MessageIcon.Question, false);
			WindowController.Show(message, true);
			return message.OK;
		}

		/// <summary>
		/// Returns null on a cancelled dialog, a failed check, a declined warning or any exception
		/// while reading or checking. Every case except the cancel shows a message.
		/// </summary>
		protected virtual HexFile GetHexFile()
		{
			FileDialog dlg = WindowController.CreateFileDialog(FileDialogType.Open);
			dlg.DefaultExt = "kufl";
			dlg.Filter = "Ixbelio FLASH files|*.kufl|All files|*.*";
			dlg.FilterIndex = 1;
			if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.KuflPath))
			{
				dlg.InitialDirectory = Properties.Settings.Default.KuflPath;
			}
			if (WindowController.ShowFileDialog(dlg) == true)
			{
				// The folder is saved before the file is parsed, so the next dialog opens here
				// even if this file proves invalid.
				Properties.Settings.Default.KuflPath = System.IO.Path.GetDirectoryName(dlg.FileName);
				Properties.Settings.Default.Save();
				try
				{
					HexFile hexFile = new HexFile(dlg.FileName);
					if (!hexFile.TargetCpu.HasValue || hexFile.M3AppSectors == null || hexFile.C28AppSectors == null)
					{
						WindowController.Show(new MessageViewModel(string.Format("{0} is not a valid Ixbelio FLASH file.", System.IO.Path.GetFileName(hexFile.FileName)), "Error", MessageButtons.OK, MessageIcon.Error, false), true);
						return null;
					}
					// With boot communication, only the firmware type is checked against what the
					// boot loader supports, and the version checks below are skipped.
					if (BootComm.IsBoot(this._device.Comm.Type))
					{
						if (!(_device.Comm as BootComm).IsAppSupported(FirmwareVersion.DeviceTypeFromString(hexFile.AppFirmwareType)))
						{
							WindowController.Show(new MessageViewModel("The Ixbelio FLASH file is not the correct type for this hardware.", "Error", MessageButtons.OK, MessageIcon.Error, false), true);
							return null;
						}
						return hexFile;
					}
					if (!Device.IsBoot)
					{
						if (Device.Updater.CurrentFirmware.Value.AppType != hexFile.AppFirmwareType)
						{
							WindowController.Show(new MessageViewModel("The Ixbelio FLASH file is not the correct type for this hardware.", "Error", MessageButtons.OK, MessageIcon.Error, false), true);
							return null;
						}

						// Firmware types starting with "S" must already be running at least 2.1.0.
						if (Device.Updater.CurrentFirmware.Value.AppType.StartsWith("S"))
						{
							if (Device.Updater.CurrentFirmware < new FirmwareVersion(2, 1, 0))
							{
								WindowController.Show(new MessageViewModel("This version of the firmware does not support updating.", "Error", MessageButtons.OK, MessageIcon.Error, false), true);
								return null;
							}
						}

						if (hexFile.AppVersion.Value < Device.Updater.CurrentFirmware.Value)
						{
							StringBuilder sb = new StringBuilder();
							sb.AppendFormat("The version you are upgrading to, {0}, is older than the current version of the firmware, {1}.", hexFile.AppVersion.Value, Device.Updater.CurrentFirmware);
							sb.AppendFormat("{0}Are you sure you want to update to an older version?", Environment.NewLine);
							sb.AppendFormat("{0}{0}Press OK to continue or CANCEL to exit.", Environment.NewLine);
							MessageViewModel message = new MessageViewModel(sb.ToString(), "Warning", MessageButtons.OKCancel, MessageIcon.Warning, false);
							WindowController.Show(message, true);
							if (!message.OK)
							{
								return null;
							}
						}
						else if (!(hexFile.AppVersion.Value > Device.Updater.CurrentFirmware.Value))
						{
							StringBuilder sb = new StringBuilder();
							sb.AppendFormat("The version you are upgrading to is same as the current version of the firmware: {0}.", hexFile.AppVersion.Value);
							sb.AppendFormat("{0}Are you sure you want to update to the same version?", Environment.NewLine);
							sb.AppendFormat("{0}{0}Press OK to continue or CANCEL to exit.", Environment.NewLine);
							MessageViewModel message = new MessageViewModel(sb.ToString(), "Warning", MessageButtons.OKCancel, MessageIcon.Warning, false);
							WindowController.Show(message, true);
							if (!message.OK)
							{
								return null;
							}
						}
					}
					return hexFile;
				}
				catch (Exception)
				{
					WindowController.Show(new MessageViewModel(string.Format("{0} is not a valid Ixbelio FLASH file or could not be read.", System.IO.Path.GetFileName(dlg.FileName)), "Error", MessageButtons.OK, MessageIcon.Error, false), true);
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		protected override void OnClosed()
		{
			base.OnClosed();
		}

		/// <summary>
		/// The index advances before the comparison, so past the end every call returns false and
		/// Device stays on the last entry.
		/// </summary>
		private bool SetNextDevice()
		{
			if (++_deviceNum < Devices.Count)
			{
				Device = Devices[_deviceNum].Item2;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each updater gets its entry's HexFile, which is null in single mode, and reports back
		/// through UpdateEnded.
		/// </summary>
		private void CreateUpdaters()
		{
			foreach(var device in Devices)
			{
				device.Item2.Updater = new UpdaterViewModel(device.Item2, device.Item1);
				device.Item2.Updater.UpdateEnded += this.UpdateEnded;
			}
		}
	}
}
