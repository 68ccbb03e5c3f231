/*
 * Edits the per-channel sensor settings of an Ethernet DAQ device. After the base initialization
 * it creates one DaqSensorSettings for each channel up to MaxChannels. Channels whose sensor is
 * not ready are retried by a one-second timer until all are ready, and ready sensors replace their
 * placeholders in place. Each replacement or coefficient load rebinds Sensors and selects that
 * channel. Saving writes every channel's sensor settings before the base save runs. Dispose stops
 * further retries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;

namespace GalveLix.ViewModel
{
    public class EditEthernetDaqViewModel : EditViewModel, IDisposable
    {
        private Timer _pendingTimer;
        /// <summary>
        /// Channel numbers whose sensor was not ready, also used as indexes into Sensors.
        /// </summary>
        private List<int> _pendingChannels = new List<int>();

        #region Constructor and Initialize

        public EditEthernetDaqViewModel(DeviceViewModel device)
            : base(device)
        {
            // The settings are built as DaqSettings; the DaqSettings property casts them back.
            this.Settings = new DaqSettings(new EthernetSettings());
            this.Sensors = new ObservableCollection<DaqSensorSettings>();
        }

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            await this.LoadSensors();
        }

        public virtual async Task LoadSensors()
        {
            // Sensors are appended in channel order, so channel 3 is Sensors[3], which
            // ReloadPendingSensors relies on.
            for (var channelNum = 0; channelNum < this.DaqSettings.MaxChannels; channelNum++)
            {
                var sensor = new DaqSensorSettings(this.DaqComm, channelNum, this.Settings.PressureUnit, this.Settings.Firmware);
                sensor.KoefLoaded += this.Sensor_KoefLoaded;
                await sensor.InitializeAsync();
                this.Sensors.Add(sensor);
                if (!sensor.IsReady)
                {
                    this._pendingChannels.Add(channelNum);
                }
            }

            // A timer is created only when at least one channel is pending.
            if (this._pendingChannels.Count > 0)
            {
                this._pendingTimer = new Timer() { Interval = 1000 };
                this._pendingTimer.Elapsed += this._pendingTimer_Elapsed;
                this._pendingTimer.Start();
            }

            // Selects channel 0 at first, or null when there are no channels.
            this.Sensor = this.Sensors.FirstOrDefault();
        }

        private void _pendingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so the reload is passed to
            // WindowController.Dispatch rather than run here.
            WindowController.Dispatch(async () =>
            {
                await this.ReloadPendingSensors();
            });
        }

        private async Task ReloadPendingSensors()
        {
            // Stopping first keeps ticks from overlapping while sensors are awaited.
            this._pendingTimer.Stop();

            // Iterates over a copy because ready channels are removed from the list inside the
            // loop.
            foreach (var channelNum in this._pendingChannels.ToArray())
            {
                // A fresh sensor is built on each attempt, and the old one stays in Sensors until
                // its replacement is ready.
                var sensor = new DaqSensorSettings(this.DaqComm, channelNum, this.Settings.PressureUnit, this.Settings.Firmware);  
                await sensor.InitializeAsync();
                if (sensor.IsReady)
                {
                    sensor.KoefLoaded += this.Sensor_KoefLoaded;
                    // The handler moves from the old sensor to the new one, so the replaced object
                    // no longer triggers selection.
                    this.Sensors[channelNum].KoefLoaded -= this.Sensor_KoefLoaded;
                    this._pendingChannels.Remove(channelNum);
                    this.Sensors[channelNum] = sensor;
                    this.SetNewSensor(channelNum);
                }
            }

            // Once every channel is ready the timer is released; otherwise it runs for another
            // second, unless the view was disposed meanwhile.
            if (this._pendingChannels.Count == 0)
            {                
                this._pendingTimer.Dispose();
                this._pendingTimer = null;
            }
            else if (!this.disposedValue)
            {
                this._pendingTimer.Start();
            }
        }

        protected void Sensor_KoefLoaded(object sender, int e)
        {
            this.SetNewSensor(e);
        }

        private void SetNewSensor(int channelNum)
        {
            // Setting Sensors and Sensor to null and notifying before restoring them makes
            // bindings rebuild even though the collection instance is the same; the given channel
            // ends up selected.
            this.Sensor = null;
            var sensors = this.Sensors;
            this.Sensors = null;
            this.NotifyPropertyChanged("Sensors");
            this.Sensors = sensors;
            this.NotifyPropertyChanged("Sensors");
            this.Sensor = this.Sensors[channelNum];
        }

        #endregion

        #region Properties

        protected DaqComm DaqComm
        {
            get
            {
                return this.Comm as DaqComm;
            }
        }

        public DaqSettings DaqSettings
        {
            get
            {
                return this.Settings as DaqSettings;
            }
        }

        public ObservableCollection<DaqSensorSettings> Sensors { get; private set; }

        public bool HasSensors
        {
            get
            {
                return this.Sensors.Count > 0;
            }
        }

        private DaqSensorSettings _sensor;
        public DaqSensorSettings Sensor
        {
            get
            {
                return this._sensor;
            }
            set
            {
                // Notifies even when the value is unchanged, which SetNewSensor depends on after
                // clearing it.
                this._sensor = value;
                this.NotifyPropertyChanged("Sensor");
            }
        }

        #endregion

        #region Continue

        protected override async Task ContinueAsync()
        {
            // Ignores repeated requests while a save is already running.
            if (this._saving)
            {
                return;
            }
            // Nothing is written while the device settings fail verification, which tells why.
            if (!this.Settings.VerifySettings())
            {
                return;
            }
            this._saving = true;
            // Continuing stays disabled while the channels are written and is re-enabled in the
            // finally block.
            this._canContinue = false;

            // Channels are written in order; a failing channel stops the rest, and the dialog can
            // save again.
            try
            {
                foreach (var sensor in this.Sensors)
                {
                    await sensor.SetSettings();
                }
            }
            catch (TimeoutException)
            {
                // Lost contact is handled as the base handles it for the device settings.
                this.SaveTimeout = true;
                WindowController.Show(new MessageViewModel("Lost contact with the device.", "Communication Error", MessageButtons.OK, MessageIcon.Error));
                this.CloseViewCommand.Execute(null);
                return;
            }
            finally
            {
                // Also runs on the timeout path before its return.
                this._saving = false;
                this._canContinue = true;
            }

            // The base save runs only after every channel has been written.
            await base.ContinueAsync();
        }

        #endregion

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposes the retry timer, and disposedValue keeps ReloadPendingSensors from restarting
        /// it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    if (this._pendingTimer != null)
                    {
                        this._pendingTimer.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
