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

        ThreadInstrumentOperations = new Dictionary<FINames, FIDriverEntry>();
        ThreadNames = new Dictionary<FINames, FINames>();

        var state = System.Threading.Thread.CurrentThread.GetApartmentState();
        var threadid = System.Threading.Thread.CurrentThread.ManagedThreadId;     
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

    public bool AddHandler(FINames fi, int serial)
    {
        if (ThreadInstrumentOperations.ContainsKey(fi) == true) { return true; }
        if (ThreadNames.ContainsKey(fi) == true) { return true; }

        //Instantiate the driver entry if it doesn't exist yet
        FIDriverEntry fiAddOperation = null;
        switch (fi)
        {
        case FINames.FI_LEICA_GSI: fiAddOperation = new IMDriver(this, m_nNetworkCode, m_sNetwork, serial); break;
        case FINames.FI_SNIP: fiAddOperation = new SlotFIDriver(this, m_nNetworkCode, m_sNetwork, serial); break;
        }
        if (fiAddOperation == null) { return false; }
            
        ThreadInstrumentOperations.Add((FINames)fiAddOperation.FiAltCode, fiAddOperation);
        ThreadNames.Add((FINames)fiAddOperation.FiCode, (FINames)fiAddOperation.FiAltCode);
        return true;
    }

    public void RemoveHandler(FINames fi)
    {
        if ( ThreadInstrumentOperations.ContainsKey(fi) == true )
        {
            ThreadInstrumentOperations.Remove(fi);
        }
        if (ThreadNames.ContainsKey(fi) == true)
        {
            ThreadNames.Remove(fi);
        }
    }

    public bool RouteEvent(FINames fi, int serial, SNPNetworkEventType SNPNetworkEvent)
    {
        FINames aliasFiFinal = FINames.FI_INVALID;

        if (ThreadNames.ContainsKey(fi) == true)
        {
            aliasFiFinal = ThreadNames[fi];
        }
        else
        {
            aliasFiFinal = fi;
        }

        if ( ThreadInstrumentOperations.ContainsKey( aliasFiFinal ) == true)
        {
            return ThreadInstrumentOperations[aliasFiFinal].Callback((int)fi, serial, SNPNetworkEvent);
        }
        return false; 
    }

    public bool TryStart()
    {
        if (ThreadInstrumentOperations.ContainsKey(FINames.FI_LEICA_GSI) == false)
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

    public void Shutdown()
    {
        Console.WriteLine(StringLookup.GetString(37331) + this);

        IMDriver driver = GetPrimaryHandler();
        if (driver != null && driver.IsActive)
        {
            driver.UnregisterFrom();
        }
    }

    public void StopAll()
    {
        foreach (FIDriverEntry entry in ThreadInstrumentOperations.Values)
        {
            entry.RequestStop();
        }
    }

    public FIDriverEntry GetHandler(FINames FI, int sn)
    {
        if (ThreadInstrumentOperations.ContainsKey(FI) == false)
        {
            return null;
        }

        return ThreadInstrumentOperations[FI];
    }

    public IMDriver GetPrimaryHandler()
    {
        return GetHandler(FINames.FI_LEICA_GSI, 0) as IMDriver;
    }

    private bool m_bActive;
    private Dictionary<FINames, FIDriverEntry> ThreadInstrumentOperations;
    private Dictionary<FINames, FINames> ThreadNames; // < initial FI, final FI >
    private int m_nNetworkCode = -1;
    private string m_sNetwork = string.Empty;

}
