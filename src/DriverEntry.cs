/*
 * Handlers for the FIs of an instrument session. A common base keeps the session, network code,
 * serial and a stop flag, and logs each network event it is given. The instrument handler owns a
 * FICOM instrument driver and passes the driver's status reports on as StatusChanged events. The
 * controller handler adds nothing but its FI codes. RegisterWith stores the driver and subscribes
 * before connecting, and UnregisterFrom clears the field before it unsubscribes and disconnects.
 */
using System;

using TrimbleFICOMDriver;

// Handler of one FI of an instrument session, reached through InstrumentSession.RouteEvent
internal abstract class FIDriverEntry
{
    public FIDriverEntry(InstrumentSession session, int networkCode, string network, int serial)
    {
        m_session = session;
        m_nNetworkCode = networkCode;
        m_nSerial = serial;
    }

    // FI name that the network reports
    public abstract int FiCode { get; }

    // FI name that the session files the entry under
    public abstract int FiAltCode { get; }

    /// <summary>
    /// Logs the event with the FI as its enum name, the serial padded to ten digits and the
    /// session, then returns false, so any handler that keeps this version never claims the event.
    /// </summary>
    public virtual bool Callback(int fi, int serial, SNPNetworkEventType SNPNetworkEvent)
    {
        Console.WriteLine("{0} {1} {2:D10} on {3}", SNPNetworkEvent, (FINames)fi, serial, m_session);
        return false;
    }

    /// <summary>
    /// Once set, IMDriver.Callback ignores every later event, including removal, so a held driver
    /// stays connected unless UnregisterFrom is called directly.
    /// </summary>
    public virtual void RequestStop()
    {
        m_bStopRequested = true;
    }

    protected InstrumentSession m_session;
    protected int m_nNetworkCode = -1;
    protected int m_nSerial;
    protected bool m_bStopRequested;
}

// Instrument FI: holds the FICOM driver connected to the instrument
internal class IMDriver : FIDriverEntry
{
    public delegate void StatusHandler(object sender, StatusEventArgs e);

    public class StatusEventArgs : EventArgs
    {
        public FIStatus status;
        public FIIMVars variable;

        public StatusEventArgs(FIStatus status, FIIMVars variable)
        {
            this.status = status;
            this.variable = variable;
        }
    }

    public event StatusHandler StatusChanged;

    public IMDriver(InstrumentSession session, int networkCode, string network, int serial)
        : base(session, networkCode, network, serial)
    {
    }

    public override int FiCode
    {
        get { return (int)FINames.FIN_INSTRUMENT; }
    }

    public override int FiAltCode
    {
        get { return (int)FINames.FI_LEICA_GSI; }
    }

    /// <summary>
    /// True from the moment RegisterWith stores the driver, even before Connect returns, until
    /// UnregisterFrom clears it.
    /// </summary>
    public bool IsActive
    {
        get { return m_driver != null; }
    }

    public FIIMDrv Driver
    {
        get { return m_driver; }
    }

    public override bool Callback(int fi, int serial, SNPNetworkEventType SNPNetworkEvent)
    {
        base.Callback(fi, serial, SNPNetworkEvent);
        // Events for another serial on the same session are ignored, as are all events after a
        // stop request.
        if (m_bStopRequested || serial != m_nSerial)
        {
            return false;
        }

        switch (SNPNetworkEvent)
        {
        case SNPNetworkEventType.SNPNE_FI_REMOVED:
            // UnregisterFrom dereferences the driver, so a removal that arrives while no driver is
            // held must skip it.
            if (IsActive)
            {
                UnregisterFrom();
            }
            return false;
        case SNPNetworkEventType.SNPNE_FI_CONNECTED:
            // Because RegisterWith stores the driver before connecting, a connected event raised
            // during Connect already answers true.
            return IsActive;
        }
        return false;
    }

    public bool RegisterWith(FIIMDrv driver)
    {
        // held before connecting, so that the "FI connected" event finds it
        m_driver = driver ?? new FIIMDrv();
        // Subscribed before Connect so that status reports raised while connecting already reach
        // StatusChanged.
        m_driver.OnStatus += new StatusEventHandler(OnDriverStatus);

        FIStatus status = m_driver.Connect(m_nNetworkCode, m_nSerial);
        if (status != FIStatus.FIS_OK)
        {
            Console.WriteLine("Connection to {0} failed: {1}", m_session, status);
            UnregisterFrom();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Requires a held driver. Removing a new delegate instance works because delegates compare
    /// equal by target and method.
    /// </summary>
    public void UnregisterFrom()
    {
        FIIMDrv driver = m_driver;
        m_driver = null;
        driver.OnStatus -= new StatusEventHandler(OnDriverStatus);
        driver.Disconnect();
    }

    public void SetVariable(FIIMVars var, object data)
    {
        // The status returned here is not used; listeners learn the outcome from OnDriverStatus
        // through StatusChanged.
        m_driver.SetVariable(var, data);
    }

    private void OnDriverStatus(FIStatus status, FIIMVars variable)
    {
        if (StatusChanged != null)
        {
            StatusChanged(this, new StatusEventArgs(status, variable));
        }
    }

    private FIIMDrv m_driver;
}

// Controller FI of the session
internal class SlotFIDriver : FIDriverEntry
{
    public SlotFIDriver(InstrumentSession session, int networkCode, string network, int serial)
        : base(session, networkCode, network, serial)
    {
    }

    public override int FiCode
    {
        get { return (int)FINames.FIN_CONTROLLER; }
    }

    public override int FiAltCode
    {
        get { return (int)FINames.FI_SNIP; }
    }
}
