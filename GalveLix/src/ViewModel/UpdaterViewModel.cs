/*
 * Lets a view follow a device firmware update by mirroring an Updater's progress, status and
 * result in change-notifying properties. The constructor subscribes to the Updater's
 * ProgressChanged and UpdateEnded events. Both handlers marshal their work onto the UI through
 * WindowController.Dispatch. When the update ends, the handlers are detached, the final state is
 * set, and on success the device's firmware version and boot flag are updated before UpdateEnded
 * is raised again for listeners of this view model.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System;
using System.Runtime.CompilerServices;

namespace GalveLix.ViewModel
{
	public class UpdaterViewModel : BaseViewModel, IDisposable
	{
		public UpdaterViewModel(DeviceViewModel device, HexFile hexFile)
		{
			Device = device;
			Updater = new Updater(device.Comm, hexFile);
			// These subscriptions are removed when the update ends, or in Dispose.
			Updater.UpdateEnded += UpdaterUpdateEnded;
			Updater.ProgressChanged += UpdaterProgressChanged;
			Success = null;
			Progress = Updater.Progress;
			Total = Updater.Total;
			CurrentFirmware = device.Firmware;
			// A null hexFile leaves NewFirmware unset and Total as the Updater reports it; the
			// file can be supplied later through SetHexFile.
			if (hexFile != null)
				SetHexFile(hexFile);
		}

		public DeviceViewModel Device{ get; private set; }
		public Updater Updater { get; private set; }

		/// <summary>
		/// Total is read again after the file is handed over, because the Updater's total depends
		/// on the file.
		/// </summary>
		public void SetHexFile(HexFile hexFile)
		{
			Updater.SetHexFile(hexFile);
			Total = Updater.Total;
			NewFirmware = hexFile.AppVersion;
		}

		public event EventHandler<UpdaterEventArgs> UpdateEnded;

		private void UpdaterUpdateEnded(object sender, UpdaterEventArgs e)
		{
			try
			{
				// Detaching first means a progress event arriving after the end is not handled and
				// cannot overwrite the final state.
				Updater.UpdateEnded -= UpdaterUpdateEnded;
				Updater.ProgressChanged -= UpdaterProgressChanged;
				WindowController.Dispatch(() =>
				{
					// The bar is shown full on both success and error.
					Progress = Total;
					Success = e.Success;
					Status = Success == true ? "Success" : "Error";
					if(Success == true)
					{
						// Only a successful update changes the device's recorded firmware and
						// clears IsBoot.
						Device.Firmware = NewFirmware.Value;
						Device.IsBoot = false;
					}
					OnUpdateEnded(e);
				});
			}
			catch (InvalidOperationException) { }
		}

		private void UpdaterProgressChanged(object sender, UpdaterEventArgs e)
		{
			try
			{
				WindowController.Dispatch(() =>
				{
					Total = e.Total;
					Progress = e.Progress;
					Status = e.Message;
				});
			}
			catch (InvalidOperationException) { }
		}

		/// <summary>
		/// Each setter returns early on an unchanged value, so PropertyChanged fires only on real
		/// changes.
		/// </summary>
		bool? _success;
		/// <summary>
		/// A null value means the update has not ended yet.
		/// </summary>
		public bool? Success
		{
			get { return _success; }
			set { if (_success == value) return; _success = value; NotifyPropertyChanged(); }
		}

		int _progress;
		public int Progress
		{
			get { return _progress; }
			set { if (_progress == value) return; _progress = value; NotifyPropertyChanged(); }
		}

		int _total;
		public int Total
		{
			get { return _total; }
			set { if (_total == value) return; _total = value; NotifyPropertyChanged(); }
		}

		string _status;
		public string Status
		{
			get { return _status; }
			set { if (_status == value) return; _status = value; NotifyPropertyChanged(); }
		}

		FirmwareVersion? _currentFirmware;
		public FirmwareVersion? CurrentFirmware
		{
			get { return _currentFirmware; }
			set { if (_currentFirmware == value) return; _currentFirmware = value; NotifyPropertyChanged(); }
		}

		FirmwareVersion? _newFirmware;
		public FirmwareVersion? NewFirmware
		{
			get { return _newFirmware; }
			set { if (_newFirmware == value) return; _newFirmware = value; NotifyPropertyChanged(); }
		}

		public void Dispose()
		{
			if (Updater != null)
			{
				Updater.ProgressChanged -= UpdaterProgressChanged;
				Updater.UpdateEnded -= UpdaterUpdateEnded;
			}
		}

		private void OnUpdateEnded(UpdaterEventArgs e)
		{
			// The handler is copied to a local so a listener unsubscribing between the null check
			// and the call cannot cause a null invocation.
			var handler = UpdateEnded;
			if (handler != null)
			{
				handler(this, e);
			}
		}
	}
}
