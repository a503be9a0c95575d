/*
 * Opens the SNP network when constructed and starts a background thread that drains its event
 * queue every 200 ms under a lock on the worker. Only events for the two FIs set by TrackFIPair
 * are kept. Each kept event finds or creates the session for its network code, adds a handler for
 * its FI and serial, and is routed to that session. The event is then raised as NetworkEvent, or
 * as DriverEvent when a connected event is routed with true. Handlers run inside the lock.
 * RequestStop ends and joins the thread, then shuts down every session and closes the network.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using TrimbleFICOMDriver;

// Reads the FICOM SNP network on a thread of its own and hands its events on as instrument sessions
internal class SnpNetworkWorker
{
    public delegate void NetworkEventHandler(object sender, NetworkEventArgs e);

    public delegate void DriverEventHandler(object sender, InstrumentSession entry);

    public class NetworkEventArgs : EventArgs
    {
        public enum NetworkEventKind { Established, AssetLost, ContactLost, Locked, ContactRefused }

        public NetworkEventArgs(NetworkEventKind kind, InstrumentSession entry)
        {
            Kind = kind;
            Entry = entry;
        }

        public NetworkEventKind Kind { get; private set; }

        public InstrumentSession Entry { get; private set; }
    }

    public event NetworkEventHandler NetworkEvent;

    public event DriverEventHandler DriverEvent;

    /// <summary>
    /// Milliseconds the thread sleeps before each pass, so a queued event waits up to about this
    /// long.
    /// </summary>
    private const int LOOP_INTERVAL = 200;

    public SnpNetworkWorker()
    {
        m_network = new SNPNetwork();
        m_network.Open();

        m_thread = new Thread(new ThreadStart(Run));
        m_thread.IsBackground = true;
        m_thread.Start();
    }

    /// <summary>
    /// Until this is called both names are FI_INVALID, so every event for a real FI is skipped.
    /// </summary>
    public void TrackFIPair(FINames instrumentFi, FINames controllerFi)
    {
        m_instrumentFi = instrumentFi;
        m_controllerFi = controllerFi;
    }

    // Handles the network events waiting now
    public void RunLoop()
    {
        lock (this)
        {
            SNPNetworkEvent snpEvent;
            // The null check makes any RunLoop call after RequestStop a no-op.
            while (m_network != null && (snpEvent = m_network.GetNextEvent()) != null)
            {
                if (snpEvent.FI != m_instrumentFi && snpEvent.FI != m_controllerFi)
                {
                    continue;
                }

                InstrumentSession session;
                if (m_sessions.TryGetValue(snpEvent.NetworkCode, out session) == false)
                {
                    // One session per network code, so an instrument and a controller on network 5
                    // share one session.
                    session = new InstrumentSession(snpEvent.NetworkCode, snpEvent.Network, 0);
                    m_sessions.Add(snpEvent.NetworkCode, session);
                }

                // Files the handler under the alternate names that IMDriver and SlotFIDriver
                // return as FiAltCode, while the event itself is routed under the name the network
                // reported.
                session.AddHandler(snpEvent.FI == m_instrumentFi ? FINames.FI_LEICA_GSI : FINames.FI_SNIP, snpEvent.Serial);
                bool routed = session.RouteEvent(snpEvent.FI, snpEvent.Serial, snpEvent.Type);

                switch (snpEvent.Type)
                {
                case SNPNetworkEventType.SNPNE_FI_ADDED:
                    RaiseNetworkEvent(NetworkEventArgs.NetworkEventKind.Established, session);
                    break;
                case SNPNetworkEventType.SNPNE_FI_REMOVED:
                    RaiseNetworkEvent(NetworkEventArgs.NetworkEventKind.ContactLost, session);
                    break;
                case SNPNetworkEventType.SNPNE_FI_CONNECTED:
                    // Raised only when the session's RouteEvent returns true.
                    if (routed && DriverEvent != null)
                    {
                        DriverEvent(this, session);
                    }
                    break;
                }
            }
        }
    }

    public void RequestStop()
    {
        // The flag is volatile so the polling thread sees it. Must not be called from that thread,
        // including from its event handlers, because joining the current thread blocks forever.
        m_bStop = true;
        m_thread.Join();

        lock (this)
        {
            foreach (InstrumentSession session in m_sessions.Values)
            {
                session.Shutdown();
                session.StopAll();
            }
            // Closed only after every session is stopped. Nulling it turns later RunLoop calls
            // into no-ops.
            m_network.Close();
            m_network = null;
        }
    }

    private void Run()
    {
        while (!m_bStop)
        {
            // Sleeps before polling, so the first events are handled about 200 ms after
            // construction.
            Thread.Sleep(LOOP_INTERVAL);
            RunLoop();
        }
    }

    private void RaiseNetworkEvent(NetworkEventArgs.NetworkEventKind kind, InstrumentSession session)
    {
        if (NetworkEvent != null)
        {
            NetworkEvent(this, new NetworkEventArgs(kind, session));
        }
    }

    private SNPNetwork m_network;
    private Thread m_thread;
    private volatile bool m_bStop;
    private FINames m_instrumentFi = FINames.FI_INVALID;
    private FINames m_controllerFi = FINames.FI_INVALID;
    private Dictionary<int, InstrumentSession> m_sessions = new Dictionary<int, InstrumentSession>();
}
