/*
 * Gives every kind of unit the same typed commands over one LineStream. Each reader sends an item
 * name, plus a module or channel number where one applies, and turns the text reply into a value
 * with a parser such as Protocol.ParseInt, Protocol.ParseDate, FirmwareVersion.Parse or a unit's
 * FromName. Each writer passes its indexes and then its value to Protocol in that order. Stream is
 * fixed at construction and shared by every call, so the timeout that Reset changes is seen by any
 * other command on that stream until Reset returns.
 */
using System;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The commands every unit answers, over the stream it was found on. Each Read is one GET and
    /// each Write or Set one SET (see Protocol).
    /// </summary>
    public abstract class DeviceComm
    {
        /// <summary>
        /// Address and Type have protected setters, so a subclass can update them after
        /// construction; Stream has none and stays the one given here.
        /// </summary>
        protected DeviceComm(LineStream stream, byte address, DeviceType type)
        {
            this.Stream = stream;
            this.Address = address;
            this.Type = type;
        }

        public LineStream Stream { get; private set; }

        public DeviceType Type { get; protected set; }

        /// <summary>
        /// The unit's bus address, as it was known when the comm was made.
        /// </summary>
        public byte Address { get; protected set; }

        /// <summary>
        /// Runs a command, and again after each timeout up to Stream.Retries more times.
        /// </summary>
        public Task<T> RepeatAsync<T>(Func<Task<T>> action)
        {
            // The retry count and what counts as a timeout belong to the stream. Wrap a whole
            // command call, for example RepeatAsync(() => comm.ReadSerialNum()), so that each try
            // sends the request again.
            return this.Stream.RepeatAsync(action);
        }

        public Task RepeatAsync(Func<Task> action)
        {
            return this.Stream.RepeatAsync(action);
        }

        public void ForceClose()
        {
            // Disposes the stream itself, which any other holder of the same LineStream shares.
            this.Stream.Dispose();
        }

        protected Task<string> GetAsync(string item, params object[] indexes)
        {
            // Indexes follow the item name in the order given: GetAsync("MUSTR", 2, 1) asks for
            // user string 1 of module or channel 2.
            return Protocol.GetAsync(this.Stream, item, indexes);
        }

        protected Task SetAsync(string item, params object[] indexesAndValue)
        {
            // The value must come last, after any indexes, as in SetAsync("USTR", num, text).
            return Protocol.SetAsync(this.Stream, item, indexesAndValue);
        }

        #region Mode and reset

        public Task SetProgramMode()
        {
            return this.SetAsync("MODE", "PROGRAM");
        }

        public Task SetNormalMode()
        {
            return this.SetAsync("MODE", "NORMAL");
        }

        /// <summary>
        /// Restarts the unit; the OK may take up to timeout ms.
        /// </summary>
        public async Task Reset(int timeout)
        {
            // The old timeout is saved so the finally block restores it whether the OK arrives,
            // times out or fails. Without that, every later command would keep the long reset
            // timeout.
            var old = this.Stream.Timeout;
            this.Stream.Timeout = timeout;
            try
            {
                // RESET carries no value; only an OK reply is awaited.
                await Protocol.ExpectOkAsync(this.Stream, "RESET");
            }
            finally
            {
                this.Stream.Timeout = old;
            }
        }

        #endregion

        #region Identity

        public Task<string> ReadSerialNum()
        {
            return this.GetAsync("SN");
        }

        public Task<string> ReadPartNum()
        {
            return this.GetAsync("PN");
        }

        public async Task<FirmwareVersion> ReadFirmwareVersion()
        {
            return FirmwareVersion.Parse(await this.GetAsync("FW"));
        }

        public async Task<byte> ReadAddress()
        {
            // The int reply is cast to byte, which keeps only the low 8 bits: a reply of 256 would
            // read as 0.
            return (byte)Protocol.ParseInt(await this.GetAsync("ADDR"));
        }

        public Task SetAddress(byte address)
        {
            return this.SetAsync("ADDR", address);
        }

        public async Task<byte> ReadModbusAddress()
        {
            return (byte)Protocol.ParseInt(await this.GetAsync("MBADDR"));
        }

        public Task SetModbusAddress(byte address)
        {
            return this.SetAsync("MBADDR", address);
        }

        public Task<string> ReadUserString(int num)
        {
            // USTR holds the unit's own strings. The two-number overload below uses MUSTR and puts
            // the module or channel number first.
            return this.GetAsync("USTR", num);
        }

        public Task WriteUserString(int num, string text)
        {
            return this.SetAsync("USTR", num, text);
        }

        #endregion

        #region Module and channel items

        /// <summary>
        /// The dates and user strings of a scanner module or of the sensor on a DAQ channel, by
        /// module or channel number.
        /// </summary>
        public async Task<DateTime> ReadManufactureDate(int number)
        {
            return Protocol.ParseDate(await this.GetAsync("MANDATE", number));
        }

        public async Task<DateTime> ReadCalibrationDate(int number)
        {
            return Protocol.ParseDate(await this.GetAsync("CALDATE", number));
        }

        public Task WriteCalibrationDate(int number, DateTime date)
        {
            return this.SetAsync("CALDATE", number, date);
        }

        public async Task<DateTime> ReadCalibrationDueDate(int number)
        {
            return Protocol.ParseDate(await this.GetAsync("DUEDATE", number));
        }

        public Task WriteCalibrationDueDate(int number, DateTime date)
        {
            return this.SetAsync("DUEDATE", number, date);
        }

        /// <summary>
        /// User string num (0-3) of the module or channel; an unprogrammed one starts with
        /// character 255.
        /// </summary>
        public Task<string> ReadUserString(int number, int num)
        {
            return this.GetAsync("MUSTR", number, num);
        }

        public Task WriteUserString(int number, int num, string text)
        {
            return this.SetAsync("MUSTR", number, num, text);
        }

        #endregion

        #region Units

        public async Task<PressureUnit> ReadPressureUnit()
        {
            // The reply goes through PressureUnit.FromName, and the setter sends unit.Name, so a
            // unit written and then read back is found by the same name.
            return PressureUnit.FromName(await this.GetAsync("PUNIT"));
        }

        public Task SetPressureUnit(PressureUnit unit)
        {
            return this.SetAsync("PUNIT", unit.Name);
        }

        public async Task<TemperatureUnit> ReadTemperatureUnit()
        {
            return TemperatureUnit.FromName(await this.GetAsync("TUNIT"));
        }

        public Task SetTemperatureUnit(TemperatureUnit unit)
        {
            return this.SetAsync("TUNIT", unit.Name);
        }

        #endregion

        #region IENA

        public async Task<ushort> ReadIenaKey()
        {
            // As with addresses, the int reply is cast, keeping only the low 16 bits.
            return (ushort)Protocol.ParseInt(await this.GetAsync("IENAKEY"));
        }

        public Task SetIenaKey(ushort key)
        {
            return this.SetAsync("IENAKEY", key);
        }

        public async Task<ushort> ReadIenaEnd()
        {
            return (ushort)Protocol.ParseInt(await this.GetAsync("IENAEND"));
        }

        public Task SetIenaEnd(ushort end)
        {
            return this.SetAsync("IENAEND", end);
        }

        public async Task<ushort> ReadIenaStatus()
        {
            return (ushort)Protocol.ParseInt(await this.GetAsync("IENASTAT"));
        }

        public Task SetIenaStatus(ushort status)
        {
            return this.SetAsync("IENASTAT", status);
        }

        #endregion
    }
}
