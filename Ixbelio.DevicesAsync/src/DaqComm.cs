using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The commands of a data-acquisition unit (KDAQ, KIPS) and of the sensors on its channels.
    /// Its mode and stream format tables are TransducerComm's. Channel items take the channel
    /// number as their first index.
    /// </summary>
    /// <remarks>
    /// Writers with a trailing ramOnly flag send it as the index after the channel: 0 stores the
    /// value (it survives the reset that follows every such write in this program), 1 changes only
    /// the unit's working copy, which the next reset discards. A reader without the flag answers
    /// the value in use.
    /// </remarks>
    public class DaqComm : TransducerComm
    {
        #region Tables

        /// <summary>
        /// Firmware from this version on reports detailed sensor types (intelligence and map) and
        /// the channels' voltage ranges; older firmware reports only the basic type.
        /// </summary>
        public static readonly FirmwareVersion MinDetailedTypeVersion = new FirmwareVersion(2, 0, 0);

        #endregion

        protected DaqComm(LineStream stream, byte address, DeviceType type)
            : base(stream, address, type)
        {
        }

        #region Mode, sampling rate and format

        /// <summary>
        /// Answered by name or number; firmware without the setting answers a number above
        /// HostControlled.
        /// </summary>
        public async Task<DaqMode> ReadDefaultMode()
        {
            return Protocol.ParseEnum<DaqMode>(await this.GetAsync("DDEFMODE"));
        }

        public Task SetDefaultMode(DaqMode mode)
        {
            return this.SetAsync("DDEFMODE", mode);
        }

        /// <summary>
        /// The pressure sampling rates the unit offers, in kHz (may be empty on older firmware).
        /// The reply can be long: after a timeout the link is reconnected with reconnect and the
        /// list asked for again, up to Stream.Retries times, so callers need not wrap this in
        /// RepeatAsync.
        /// </summary>
        public async Task<List<float>> GetPressureSamplingRates(Func<Task> reconnect)
        {
            for (var attempt = 0; ; ++attempt)
            {
                try
                {
                    return Protocol.ParseDoubles(await this.GetAsync("DRATES")).Select((r) => (float)r).ToList();
                }
                catch (TimeoutException)
                {
                    if (attempt >= this.Stream.Retries || reconnect == null)
                    {
                        throw;
                    }
                }
                await reconnect();
            }
        }

        /// <summary>
        /// The rate in use, in kHz: one of the GetPressureSamplingRates entries, parsed the same way
        /// so that it compares equal.
        /// </summary>
        public async Task<float> ReadPressureSamplingRate_kHz()
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("DRATE"));
        }

        /// <summary>
        /// Selects a rate by its index in the GetPressureSamplingRates list (the unit then answers
        /// that entry's kHz to ReadPressureSamplingRate_kHz).
        /// </summary>
        public Task SetPressureSamplingRate(int index)
        {
            return this.SetAsync("DRATE", index);
        }

        public async Task<DaqStreamFormat> ReadFormat()
        {
            return Protocol.ParseEnum<DaqStreamFormat>(await this.GetAsync("DFORMAT"));
        }

        public Task SetFormat(DaqStreamFormat format)
        {
            return this.SetAsync("DFORMAT", format);
        }

        public async Task<int> ReadMaxChannels()
        {
            return Protocol.ParseInt(await this.GetAsync("MAXCH"));
        }

        #endregion

        #region Channel identity

        /// <summary>
        /// The serial number of the sensor on the channel. An unprogrammed one starts with
        /// character 255; a channel without a smart sensor answers text containing "not a smart
        /// sensor".
        /// </summary>
        public Task<string> ReadChannelSerialNum(int channel)
        {
            return this.GetAsync("CHSN", channel);
        }

        public Task WriteChannelSerialNum(int channel, string serialNum, bool ramOnly)
        {
            return this.SetAsync("CHSN", channel, ramOnly, serialNum);
        }

        public Task<string> ReadChannelPartNum(int channel)
        {
            return this.GetAsync("CHPN", channel);
        }

        public Task WriteChannelPartNum(int channel, string partNum)
        {
            return this.SetAsync("CHPN", channel, partNum);
        }

        #endregion

        #region Sensor type

        /// <summary>
        /// The full type (see SensorType for the text), or null when the channel reports no
        /// detailed type (answer "NONE"). Needs MinDetailedTypeVersion.
        /// </summary>
        public async Task<SensorType?> ReadDetailedSensorType(int channel)
        {
            var text = await this.GetAsync("CHDTYPE", channel);
            if (SensorType.IsNone(text))
            {
                return null;
            }
            return SensorType.Parse(text);
        }

        /// <summary>
        /// The type as set by WriteSensorType; older firmware answers only "Class,PressureType", so
        /// Intelligence and Map are then null.
        /// </summary>
        public async Task<SensorType> ReadSensorType(int channel)
        {
            return SensorType.Parse(await this.GetAsync("CHTYPE", channel));
        }

        /// <summary>
        /// Sets the whole type (also what CHDTYPE then answers); the unit applies it after a reset.
        /// </summary>
        public Task WriteSensorType(int channel, SensorType type, bool ramOnly)
        {
            return this.SetAsync("CHTYPE", channel, ramOnly, type.ToProtocolText());
        }

        /// <summary>
        /// Sets the pressure type within the channel's sensor type.
        /// </summary>
        public Task WritePressureType(int channel, PressureType type)
        {
            return this.SetAsync("CHPTYPE", channel, type);
        }

        #endregion

        #region Slope and offset

        public async Task<double> ReadSensorSlope(int channel)
        {
            return Protocol.ParseDouble(await this.GetAsync("CHSLOPE", channel));
        }

        public Task SetSensorSlope(int channel, double slope)
        {
            return this.SetAsync("CHSLOPE", channel, slope);
        }

        public async Task<double> ReadSensorOffset(int channel)
        {
            return Protocol.ParseDouble(await this.GetAsync("CHOFFSET", channel));
        }

        public Task SetSensorOffset(int channel, double offset)
        {
            return this.SetAsync("CHOFFSET", channel, offset);
        }

        #endregion

        #region Ranges

        /// <summary>
        /// The sensor's pressure spans (see FSRangeList for the text).
        /// </summary>
        public async Task<FSRangeList> ReadSensorPRanges(int channel)
        {
            return FSRangeList.Parse(await this.GetAsync("CHPRANGE", channel));
        }

        /// <summary>
        /// Stores one pressure span ("min,max,num") in the sensor's list at its number; a span
        /// with no number is the sensor's only one. A unit may refuse it.
        /// </summary>
        public Task WriteSensorPRange(int channel, FSRange range, bool ramOnly)
        {
            return this.SetAsync("CHPRANGE", channel, ramOnly, range.ToProtocolText());
        }

        /// <summary>
        /// The sensor's output voltage spans, one for each pressure span.
        /// </summary>
        public async Task<FSRangeList> ReadSensorVRanges(int channel)
        {
            return FSRangeList.Parse(await this.GetAsync("CHVRANGE", channel));
        }

        /// <summary>
        /// Stores one voltage span ("min,max,num") in the sensor's list at its number.
        /// </summary>
        public Task WriteSensorVRange(int channel, FSRange range, bool ramOnly)
        {
            return this.SetAsync("CHVRANGE", channel, ramOnly, range.ToProtocolText());
        }

        /// <summary>
        /// The pressure span in use ("min,max,num"); its Num is null when none is.
        /// </summary>
        public async Task<FSRange> ReadSensorActivePRange(int channel)
        {
            return FSRange.Parse(await this.GetAsync("CHPACTIVE", channel));
        }

        /// <summary>
        /// Selects the pressure span in use by its number; the unit then answers that span.
        /// </summary>
        public Task SetSensorActivePRange(int channel, int num)
        {
            return this.SetAsync("CHPACTIVE", channel, num);
        }

        /// <summary>
        /// The input voltage spans of the channel itself (a voltage channel). Needs
        /// MinDetailedTypeVersion.
        /// </summary>
        public async Task<FSRangeList> ReadChanVRanges(int channel)
        {
            return FSRangeList.Parse(await this.GetAsync("CHINRANGE", channel));
        }

        /// <summary>
        /// The channel's input voltage span in use ("min,max,num"); its Num is null when none is.
        /// </summary>
        public async Task<FSRange> ReadChanActiveVRange(int channel)
        {
            return FSRange.Parse(await this.GetAsync("CHINACTIVE", channel));
        }

        /// <summary>
        /// Selects the channel's input voltage span by its number; the unit then answers that span.
        /// </summary>
        public Task SetChanActiveVRange(int channel, int num)
        {
            return this.SetAsync("CHINACTIVE", channel, num);
        }

        #endregion

        #region Coefficients and compensation

        /// <summary>
        /// The first count coefficients of the channel's sensor, comma-separated. Readable in
        /// program mode only. A reply of another length is a FormatException.
        /// </summary>
        public async Task<double[]> ReadSensorCoeffs(int channel, int count)
        {
            var coefs = Protocol.ParseDoubles(await this.GetAsync("CHCOEF", channel, count));
            if (coefs.Length != count)
            {
                throw new FormatException(string.Format("{0} coefficients asked for, {1} answered", count, coefs.Length));
            }
            return coefs;
        }

        /// <summary>
        /// Sets coefficient index (0-based) of the channel's sensor.
        /// </summary>
        public Task WriteSensorCoef(int channel, int index, double value)
        {
            return this.SetAsync("CHCOEF", channel, index, value);
        }

        /// <summary>
        /// The unit the sensor's coefficients work in.
        /// </summary>
        public async Task<TemperatureUnit> ReadSensorInternalTemperatureUnit(int channel)
        {
            var text = await this.GetAsync("CHTUNIT", channel);
            var unit = TemperatureUnit.FromName(text.Trim());
            if (unit == null)
            {
                throw new FormatException("Not a temperature unit: " + text);
            }
            return unit;
        }

        public Task WriteSensorInternalTemperatureUnit(int channel, TemperatureUnit unit)
        {
            return this.SetAsync("CHTUNIT", channel, unit.Name);
        }

        /// <summary>
        /// The unit the sensor's coefficients, ranges and scaled values work in.
        /// </summary>
        public async Task<PressureUnit> ReadSensorInternalPressureUnit(int channel)
        {
            var text = await this.GetAsync("CHPUNIT", channel);
            var unit = PressureUnit.FromName(text.Trim());
            if (unit == null)
            {
                throw new FormatException("Not a pressure unit: " + text);
            }
            return unit;
        }

        public Task WriteSensorInternalPressureUnit(int channel, PressureUnit unit, bool ramOnly)
        {
            return this.SetAsync("CHPUNIT", channel, ramOnly, unit.Name);
        }

        /// <summary>
        /// The order of the sensor's temperature compensation.
        /// </summary>
        public async Task<ushort> ReadSensorOrder(int channel)
        {
            return (ushort)Protocol.ParseInt(await this.GetAsync("CHORDER", channel));
        }

        public Task WriteSensorOrder(int channel, ushort order)
        {
            return this.SetAsync("CHORDER", channel, order);
        }

        /// <summary>
        /// The top of the sensor's compensated temperature span, in its internal temperature unit.
        /// </summary>
        public async Task<int> ReadHighCompensationTemperature(int channel)
        {
            return Protocol.ParseInt(await this.GetAsync("CHHITEMP", channel));
        }

        public Task WriteHighCompensationTemperature(int channel, int temperature)
        {
            return this.SetAsync("CHHITEMP", channel, temperature);
        }

        /// <summary>
        /// The bottom of the sensor's compensated temperature span, in its internal temperature
        /// unit.
        /// </summary>
        public async Task<int> ReadLowCompensationTemperature(int channel)
        {
            return Protocol.ParseInt(await this.GetAsync("CHLOTEMP", channel));
        }

        public Task WriteLowCompensationTemperature(int channel, int temperature)
        {
            return this.SetAsync("CHLOTEMP", channel, temperature);
        }

        #endregion

        #region Scaled analog pressure

        /// <summary>
        /// The stored sensitivity of an analog sensor: 1000 divided by the sensitivity shown to the
        /// user.
        /// </summary>
        public async Task<float> ReadScaledSensitivity(int channel)
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("CHSENS", channel));
        }

        public Task WriteScaledSensitivity(int channel, double sensitivity, bool ramOnly)
        {
            return this.SetAsync("CHSENS", channel, ramOnly, sensitivity);
        }

        /// <summary>
        /// The stored offset of an analog sensor: the offset shown divided by the shown
        /// sensitivity.
        /// </summary>
        public async Task<float> ReadScaledOffset(int channel)
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("CHSOFFSET", channel));
        }

        public Task WriteScaledOffset(int channel, double offset, bool ramOnly)
        {
            return this.SetAsync("CHSOFFSET", channel, ramOnly, offset);
        }

        /// <summary>
        /// The full-scale pressure of an analog sensor, in its internal pressure unit.
        /// </summary>
        public async Task<float> ReadScaledFullScale(int channel)
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("CHSFS", channel));
        }

        public Task WriteScaledFullScale(int channel, double fullScale, bool ramOnly)
        {
            return this.SetAsync("CHSFS", channel, ramOnly, fullScale);
        }

        /// <summary>
        /// The minimum pressure of an analog sensor, in its internal pressure unit; with ramOnly
        /// the working copy, otherwise the stored value (GET CHSMINP channel flag).
        /// </summary>
        public async Task<float> ReadScaledMinPressure(int channel, bool ramOnly)
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("CHSMINP", channel, ramOnly));
        }

        public Task WriteScaledMinPressure(int channel, double minPressure, bool ramOnly)
        {
            return this.SetAsync("CHSMINP", channel, ramOnly, minPressure);
        }

        #endregion
    }
}
