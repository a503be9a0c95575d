/*
 * Groups the FI driver handlers for one network node and routes network events to them. AddHandler
 * creates a driver for a supported FI type and files it under its alternate code, with the
 * original code kept as an alias. RouteEvent resolves that alias to find the handler. The
 * FI_LEICA_GSI handler is treated as the primary driver used by TryStart and Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Text;

using TrimbleFICOMDriver;

internal class InstrumentSession
{
    public InstrumentSession(int networkCode, string network, short nInstrCode)
    {
        m_nNetworkCode = networkCode;
        m_sNetwork = network;

        m_handlers = new Dictionary<FINames, FIDriverEntry>();
        m_aliases = new Dictionary<FINames, FINames>();

        var state = System.Threading.Thread.CurrentThread.GetApartmentState();
        var threadid = System.Threading.Thread.CurrentThread.ManagedThreadId;     
        // Logs the creating thread's id and apartment state along with the node.
        System.Console.WriteLine("Instrument Constructor {0},{1}, {2}, {3}", network, networkCode, threadid, state);
    }

    public int NodeId
    {
        get { return m_nNetworkCode; }
    }
    public string NodeName
    {
        get { return m_sNetwork; }
    }
    public bool Active
    {
        get { return m_bActive; }
        set { m_bActive = value; }
    }

    public override string ToString()
    {
        return String.Format("{0}({1})", m_sNetwork, m_nNetworkCode );
    }

    /// <summary>
    /// Returns true when the FI is already known as either a handler key or an alias, and false for
    /// types with no driver here. Dictionary.Add throws if the entry's alternate code or code is
    /// already a key.
    /// </summary>
    public bool AddHandler(FINames fi, int serial)
    {
        if (m_handlers.ContainsKey(fi) == true) { return true; }
        if (m_aliases.ContainsKey(fi) == true) { return true; }

        //Instantiate the driver entry if it doesn't exist yet
        FIDriverEntry entry = null;
        switch (fi)
        {
        case FINames.FI_LEICA_GSI: entry = new IMDriver(this, m_nNetworkCode, m_sNetwork, serial); break;
        case FINames.FI_SNIP: entry = new SlotFIDriver(this, m_nNetworkCode, m_sNetwork, serial); break;
        }
        if (entry == null) { return false; }
            
        m_handlers.Add((FINames)entry.FiAltCode, entry);
        m_aliases.Add((FINames)entry.FiCode, (FINames)entry.FiAltCode);
        return true;
    }

    /// <summary>
    /// Each map is checked on its own, so removing by the original code drops only the alias, and
    /// the handler stays filed under its alternate code.
    /// </summary>
    public void RemoveHandler(FINames fi)
    {
        if ( m_handlers.ContainsKey(fi) == true )
        {
            m_handlers.Remove(fi);
        }
        if (m_aliases.ContainsKey(fi) == true)
        {
            m_aliases.Remove(fi);
        }
    }

    /// <summary>
    /// The original FI, not the resolved one, is passed to the handler, and false is returned when
    /// no handler matches.
    /// </summary>
    public bool RouteEvent(FINames fi, int serial, SNPNetworkEventType SNPNetworkEvent)
    {
        FINames aliasFiFinal = FINames.FI_INVALID;

        if (m_aliases.ContainsKey(fi) == true)
        {
            aliasFiFinal = m_aliases[fi];
        }
        else
        {
            aliasFiFinal = fi;
        }

        if ( m_handlers.ContainsKey( aliasFiFinal ) == true)
        {
            return m_handlers[aliasFiFinal].Callback((int)fi, serial, SNPNetworkEvent);
        }
        return false; 
    }

    /// <summary>
    /// Registers the primary driver only when it exists and is not yet active; an already active
    /// driver gives false.
    /// </summary>
    public bool TryStart()
    {
        if (m_handlers.ContainsKey(FINames.FI_LEICA_GSI) == false)
        {
            return false;
        }

        Console.WriteLine(StringLookup.GetString(37325) + this);

        IMDriver driver = GetPrimaryHandler();
        if (driver.IsActive == false)
        {
            return driver.RegisterWith(null);
        }
        return false;
    }

    /// <summary>
    /// Does nothing when there is no primary driver or it is inactive.
    /// </summary>
    public void Shutdown()
    {
        Console.WriteLine(StringLookup.GetString(37331) + this);

        IMDriver driver = GetPrimaryHandler();
        if (driver != null && driver.IsActive)
        {
            driver.UnregisterFrom();
        }
    }

    /// <summary>
    /// Iterates handlers only, so each driver is asked to stop once even when it also has an alias.
    /// </summary>
    public void StopAll()
    {
        foreach (FIDriverEntry entry in m_handlers.Values)
        {
            entry.RequestStop();
        }
    }

    public FIDriverEntry GetHandler(FINames FI, int sn)
    {
        if (m_handlers.ContainsKey(FI) == false)
        {
            return null;
        }

        return m_handlers[FI];
    }

    public IMDriver GetPrimaryHandler()
    {
        return GetHandler(FINames.FI_LEICA_GSI, 0) as IMDriver;
    }

    private bool m_bActive;
    private Dictionary<FINames, FIDriverEntry> m_handlers;
    private Dictionary<FINames, FINames> m_aliases; // < initial FI, final FI >
    private int m_nNetworkCode = -1;
    private string m_sNetwork = string.Empty;

}
