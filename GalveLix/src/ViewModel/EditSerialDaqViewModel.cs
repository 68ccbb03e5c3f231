/*
 * Edit dialog for a serial device using DaqSettings that also keeps one DaqSensorSettings per
 * channel. LoadSensors builds them in channel order, so Sensors[n] is always channel n. Channels
 * that are not ready yet are listed in _pendingChannels and retried once a second by a timer until
 * they are ready. ContinueAsync writes every sensor before handing the device settings to the
 * base, and Dispose stops further retries.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace GalveLix.ViewModel
{
    public class EditSerialDaqViewModel : EditViewModel, IDisposable
    {
        /// <summary>
        /// Retry timer, present only while some channel is pending and null otherwise.
        /// </summary>
        private Timer _pendingTimer;
        /// <summary>
        /// Channel numbers whose sensor was not ready when last read.
        /// </summary>
        private List<int> _pendingChannels = new List<int>();
        private DaqSensorSettings _sensor;

        public EditSerialDaqViewModel(DeviceViewModel device) : base(device) {
            Settings = new DaqSettings(new SerialSettings());
            Sensors = new List<DaqSensorSettings>();
        }

        #region Properties
        protected DaqComm DaqComm
        {
            get {
                return Comm as DaqComm;
            }
        }

        protected ISerialDeviceComm SerialComm
        {
            get {
                return Comm as ISerialDeviceComm;
            }
        }

        public DaqSettings DaqSettings
        {
            get {
                return Settings as DaqSettings;
            }
        }

        public List<DaqSensorSettings> Sensors
        {
            get;
            private set;
        }

        public DaqSensorSettings Sensor
        {
            get {
                return _sensor;
            }
            set {
                _sensor = value;
                NotifyPropertyChanged("Sensor");
            }
        }

        public bool HasSensors
        {
            get {
                return Sensors.Count > 0;
            }
        }
        #endregion

        #region Methods
        public override async Task InitializeAsync() {
            await base.InitializeAsync();

            await LoadSensors();
        }

        public virtual async Task LoadSensors() {
            
            // Sensors are read one after another; a channel that is not ready still gets its
            // entry, which is replaced later.
            for (int channelNum = 0; channelNum < DaqSettings.MaxChannels; channelNum++) {
                DaqSensorSettings sensor = new DaqSensorSettings(DaqComm, channelNum, Settings.PressureUnit, Settings.Firmware);
                sensor.KoefLoaded += Sensor_KoefLoaded;
                await sensor.InitializeAsync();

                Sensors.Add(sensor);
                if (!sensor.IsReady) {
                    _pendingChannels.Add(channelNum);
                }
            }

            Sensor = Sensors.FirstOrDefault();

            if (_pendingChannels.Count > 0) {
                _pendingTimer = new Timer();
                _pendingTimer.Interval = 1000.0;
                _pendingTimer.Elapsed += _pendingTimer_Elapsed;
                _pendingTimer.Start();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so the reload is dispatched through
        /// WindowController instead of running here.
        /// </summary>
        private void _pendingTimer_Elapsed(object sender, ElapsedEventArgs e) {
            WindowController.Dispatch(async () => {
                await ReloadPendingSensors();
            });
        }

        /// <summary>
        /// The timer is stopped first so that no tick starts a second reload while this one awaits.
        /// Looping over a copy lets ready channels be removed from the list. Each ready sensor
        /// replaces the old entry, takes over the KoefLoaded handler and becomes the selected
        /// sensor. An empty list ends polling; otherwise the timer restarts for another second.
        /// </summary>
        private async Task ReloadPendingSensors() {
            _pendingTimer.Stop();
            foreach (int channelNum in _pendingChannels.ToArray()) {
                DaqSensorSettings sensor = new DaqSensorSettings(DaqComm, channelNum, Settings.PressureUnit, Settings.Firmware);
                await sensor.InitializeAsync();

                if (sensor.IsReady) {
                    sensor.KoefLoaded += Sensor_KoefLoaded;
                    Sensors[channelNum].KoefLoaded -= Sensor_KoefLoaded;

                    _pendingChannels.Remove(channelNum);

                    Sensors[channelNum] = sensor;
                    SetNewSensor(channelNum);
                }
            }
            if (_pendingChannels.Count == 0) {
                _pendingTimer.Dispose();
                _pendingTimer = null;
            }
            // A view disposed meanwhile is not polled again.
            else if (!disposedValue) {
                _pendingTimer.Start();
            }
        }

        /// <summary>
        /// The event argument is the channel number, used as the index into Sensors.
        /// </summary>
        protected void Sensor_KoefLoaded(object sender, int e) {
            SetNewSensor(e);
        }

        /// <summary>
        /// Sensors stays the same list object, so it is briefly set to null and back, with a
        /// notification each time, to make bindings read it again; then the given channel becomes
        /// the selected sensor.
        /// </summary>
        private void SetNewSensor(int channelNum) {
            var sensors = Sensors;
            Sensor = null;
            
            Sensors = null;
            NotifyPropertyChanged("Sensors");

            Sensors = sensors;
            NotifyPropertyChanged("Sensors");

            Sensor = Sensors[channelNum];
        }

        /// <summary>
        /// Writes each sensor's settings once the device settings verify, then lets the base class
        /// write the device settings and close. A failing sensor write leaves the dialog able to
        /// save again.
        /// </summary>
        protected override async Task ContinueAsync() {
            if (_saving) {
                return;
            }
            if (!Settings.VerifySettings()) {
                return;
            }
            _saving = true;
            _canContinue = false;

            try {
                foreach (DaqSensorSettings sensor in Sensors) {
                    await sensor.SetSettings();
                }
            }
            catch (TimeoutException) {
                // Lost contact is handled as the base handles it for the device settings.
                SaveTimeout = true;
                WindowController.Show(new MessageViewModel("Lost contact with the device.", "Communication Error", MessageButtons.OK, MessageIcon.Error));
                CloseViewCommand.Execute(null);
                return;
            }
            finally {
                _saving = false;
                _canContinue = true;
            }

            await base.ContinueAsync();
        }
        #endregion


        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only the timer is released; disposedValue also keeps ReloadPendingSensors from
        /// restarting polling.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    if (_pendingTimer != null) {
                        _pendingTimer.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
        }
        #endregion
    }
}
