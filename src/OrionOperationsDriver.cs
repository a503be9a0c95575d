namespace CalleRex
{
    using System;
    using System.Threading;
    using TrimbleFICOMDriver;

    /// <summary>
    /// Reports the firmware update progress in percent.
    /// </summary>
    public delegate void ProgressCallback(int percentage);

    /// <summary>
    /// Reports a status as XML text.
    /// </summary>
    public delegate void StatusCallback(string status);

    /// <summary>
    /// Reports the result of a command as XML text.
    /// </summary>
    public delegate void ResultCallback(string result);

    public sealed partial class OrionOperations
    {
        #region Events Handlers

        /// <summary>
        /// Raised for every session whose driver connects. Only the session that is the active
        /// instrument, compared by reference, is passed on as instrumentReadyEvent.
        /// </summary>
        private void OnDriverEvent(object sender, InstrumentSession entry)
        {
            // the driver of the active instrument is connected
            if (object.ReferenceEquals(activeInstrument, entry) && instrumentReadyEvent != null)
            {
                instrumentReadyEvent(this, EventArgs.Empty);
            }
        }

        #endregion Events Handlers

        /// <summary>
        /// Turns on 1 Hz data events and waits up to COMMAND_TIMEOUT for one to fill batteryInfo.
        /// On a timeout or an exception the fresh, unfilled NodeSettings is returned, and the
        /// caller sees no error.
        /// </summary>
        private NodeSettings GetBatteryState()
        {
            BatteryReader reader = new BatteryReader();
            reader.batteryInfo = new NodeSettings();
            reader.dataReady = new AutoResetEvent(false);

            FIIMDrv driver = null;

            try
            {
                driver = GetActiveInstrumentComponent();
                // The handler is attached before the rate is set, so no data event can be raised
                // before anyone is listening.
                driver.OnData += new DataEventHandler(reader.OnDataReceived);
                driver.DataEventRate = IMDataEventRate.IMDER_1HZ;

                reader.dataReady.WaitOne(COMMAND_TIMEOUT);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                if (driver != null)
                {
                    // A new delegate over the same target and method compares equal, so this
                    // removes the handler added above.
                    driver.OnData -= new DataEventHandler(reader.OnDataReceived);
                }
            }

            return reader.batteryInfo;
        }
    }
}
