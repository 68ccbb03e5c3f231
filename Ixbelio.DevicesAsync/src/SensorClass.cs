namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// What is connected to a DAQ channel. Sent and read by name.
    /// </summary>
    public enum SensorClass
    {
        /// <summary>
        /// No sensor: the channel measures a plain voltage.
        /// </summary>
        Voltage,

        /// <summary>
        /// A pressure sensor compensated by its coefficients (66 or 74, after its map).
        /// </summary>
        Pressure,

        /// <summary>
        /// A resistance thermometer (7 coefficients); its pressure type is Humidity as a placeholder.
        /// </summary>
        Rtd,

        /// <summary>
        /// A pressure transducer with an analog (voltage) output, scaled to pressure by the unit
        /// from its sensitivity, offset, full scale and minimum pressure.
        /// </summary>
        Analog,

        /// <summary>
        /// The channel has not yet identified its sensor; the caller asks again later.
        /// </summary>
        NotReady
    }
}
