/*
 * Drives a COM flash engine that writes firmware to connected nodes and reports progress back
 * through callbacks on this object. After construction registers the callback, Initialize points
 * the engine at a destination and firmware source, and BeginUpdate starts every known node. The
 * engine then calls SatelliteInfo as nodes appear or disappear and UpdateProgress as each one
 * advances. The node list is guarded by locking this object, a tracker counts finished and
 * completed nodes, and a static event lets WaitForCompletion block until a node ends. Close must
 * come last, since it unregisters the callback and drops the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using Trimble.FlashUtility.Interop;



using TrimbleFICOMDriver;

internal delegate void FlashProgressHandler(FlashAction action, FlashProgressItem item);

internal enum UpdateState { Idle, Updating, Stopping }

/// <summary>
/// One node known to the engine: its id, a display label and whether an update has been started on
/// it and not yet reported finished or failed.
/// </summary>
internal class NodeEntry
{
    private string m_label;
    private bool m_isEnable;
    private bool m_isStarted;
    private string m_nodeId;

    public NodeEntry(string nodeId, string label)
    {
       m_nodeId = nodeId;
       m_label = label;
       m_isStarted = false;
       m_isEnable = false;
    }

    public string Label
    {
        get { return m_label; }
    }

    public bool IsEnabled
    {
        get { return m_isEnable; }
        set { m_isEnable = value; }
    }

    public bool IsStarted
    {
        get { return m_isStarted; }
        set { m_isStarted = value; }
    }

    public string NodeId
    {
        get { return m_nodeId; }
    }

    public override string ToString()
    {
        return m_label;
    }
}

internal class FlashUpdater : IFlashProgress
{
    /// <summary>
    /// The node-info action value that removes a node; SatelliteInfo treats every other action as
    /// an add.
    /// </summary>
    private const FlashAction NodeRemovedAction = (FlashAction)6;

    Guid m_GuidID = new Guid("{BCA2E69B-A132-4CB5-BEB4-DB0DC6DF240D}");

    public event FlashProgressHandler ProgressChanged;

    int m_nCallbackId;

    IFlashEngine m_oFE;

    string m_sDestination;
    
    readonly bool m_autoLock;
    /// <summary>
    /// Passed to the engine on each node start.
    /// </summary>
    readonly bool m_callMeBack = true;

    bool m_bCheckVersion;

    UpdateTracker m_Status = new UpdateTracker();

    string m_sHexPath;

    List<NodeEntry> m_Satellite = new List<NodeEntry>();

    /// <summary>
    /// Static, so it is shared by every FlashUpdater instance; being manual-reset, it stays
    /// signalled until BeginUpdate resets it.
    /// </summary>
    private static ManualResetEvent m_flashFinished = new ManualResetEvent(false);

    public FlashUpdater()
    {
        // The id returned by AddCallback is kept so Close can unregister this same callback.
        m_oFE = new FlashEngineClass();
        m_nCallbackId = m_oFE.AddCallback(ref m_GuidID, this);
    }

    internal UpdateTracker Tracker
    {
        get { return m_Status; }
    }

    /// <summary>
    /// Checks three things in turn: the COM engine class can be created, the FlashUtility registry
    /// key has a default value, and the file that value names (quotes stripped) has a product major
    /// version of at least 4. A missing key gives null from Registry.GetValue, a missing value
    /// gives the "" default, and both fail the empty check; any error reading the file version also
    /// returns false.
    /// </summary>
    public static bool IsEngineInstalled()
    {
        try
        {
            FlashEngineClass flashengine = new FlashEngineClass();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
            Console.WriteLine(StringLookup.GetString(38372));
            return false;
        }

        string registryValue = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TRIMBLE\FlashUtility", "", "");

        if (String.IsNullOrEmpty(registryValue))
        {
            Console.WriteLine("This machine does not contain FlashUtility Key");
            return false;
        }

        registryValue = registryValue.Trim('\"');

        try
        {
            if (FileVersionInfo.GetVersionInfo(registryValue).ProductMajorPart < 4)
            {
                Console.WriteLine("FlashUtility DLL is outdated to support this feature");
                return false;
            }
        }
        catch
        {
            Console.WriteLine("FlashUtility not present");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the first attribute of type T declared directly on the assembly, ignoring inherited
    /// ones, or null when there is none.
    /// </summary>
    public static T FindAssemblyAttribute<T>(Assembly assembly) where T : class
    {
        object[] attributes = assembly.GetCustomAttributes(typeof(T), false);
        if (attributes.Length == 0)
            return null;
        else
            return attributes[0] as T;
    }

    /// <summary>
    /// With no cab file, the firmware source becomes a FastInstall folder under the user's local
    /// application data, which is created if missing. The engine must be initialised before
    /// GetHexVersion is called, since that asks the engine about the destination. COM errors are
    /// logged and rethrown.
    /// </summary>
    public void Initialize(string destination, string cabFile, bool checkVersion)
    {
        try
        {
            m_bCheckVersion = checkVersion;

            //Set CabFile or internal manifest
            if (string.IsNullOrEmpty(cabFile))
            {
                m_sHexPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastInstall");
                System.IO.Directory.CreateDirectory(m_sHexPath);
            }
            else
                m_sHexPath = cabFile;

            m_sDestination = destination;

            Console.WriteLine(StringLookup.GetString(39742));

            this.m_oFE.Initialize(m_sDestination, m_sHexPath);

            string version = GetHexVersion();

            Console.WriteLine("Firmware " + version);
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            Console.WriteLine(ex.ToString());
            throw;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Unregisters the callback before closing the engine; nulling the field makes a second call do
    /// nothing and makes StartNodes report the missing engine instead of using it.
    /// </summary>
    public void Close()
    {
        if (this.m_oFE != null)
        {
            this.m_oFE.RemoveCallback(this.m_nCallbackId);

            this.m_oFE.Close();

            this.m_oFE = null;
        }
    }

    /// <summary>
    /// The lock on this is re-entrant for the same thread, so AddSatellite can call this while
    /// already holding it. The linear scan returns the first entry whose id is equal, or null.
    /// </summary>
    public NodeEntry FindNode(string Node)
    {
        // negontiate access to list
        lock (this)
        {
            foreach (NodeEntry sat in this.m_Satellite)
            {
                    
                if (sat.NodeId==Node)
                {
                    return sat;
                }
                
            }
        }
        // return access to list
        return null;
    }

    #region IFlashProgress Members

    void IFlashProgress.Ping()
    {
        
    }

    /// <summary>
    /// Builds the display label from the device name and network if a name is present; otherwise
    /// from the FI name, the serial padded to ten digits (1234 becomes 0000001234) and the network.
    /// Errors are logged, not passed back to the engine.
    /// </summary>
    public void SatelliteInfo(int fitotals, int firemainingtoenumerate, FlashAction action, FlashItem fi)
    {
        try
        {
            bool add = action != NodeRemovedAction;
            string name;
            if (!String.IsNullOrEmpty(fi.sDeviceName))
            {
                name = String.Format("{0} ({1})", fi.sDeviceName, fi.nNetwork);
            }
            else
            {
                name = string.Format("{0} {1:D10} ({2})", fi.sFI, fi.nSerial, fi.nNetwork);
            }
            AddSatellite(fi.sSnpNode, add, name);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
    }

    /// <summary>
    /// The state must be Updating before StartNodes runs, because StartNodes starts nothing in any
    /// other state.
    /// </summary>
    public void BeginUpdate()
    {
        m_flashFinished.Reset();
        m_Status.MarkStart();
        m_Status.SetState(UpdateState.Updating);
        StartNodes();
    }

    /// <summary>
    /// With stopAll, every node is stopped, the tracker goes Idle and the end time is stamped, so
    /// the StartNodes call afterwards does nothing. Without it, the state stays Stopping and
    /// StartNodes only logs a message.
    /// </summary>
    public void StopNodes(bool stopAll)
    {
        m_Status.SetState(UpdateState.Stopping);
        if (stopAll)
        {
            lock (this)
            {
                foreach (NodeEntry sat in m_Satellite)
                {
                    m_oFE.StopNode(sat.NodeId);
                }
            }
            m_Status.SetState(UpdateState.Idle);
            m_Status.MarkEnd();
            Console.WriteLine(StringLookup.GetString(39827));
        }
        StartNodes();
    }

    //Callback function of FlashEngine
    public void UpdateProgress(FlashAction action, FlashProgressItem item)
    {
        if (ProgressChanged != null)
        {
            ProgressChanged(action, item);
        }
        try
        {
            NodeEntry sat = FindNode(item.sSnpNode);

            if (sat == null)
            {
                Console.WriteLine("Received item for an FI we don't care about: " + action.ToString());
                return;
            }

            if (action == FlashAction.FlashAction_Scanning)
            {
                Console.WriteLine("{0} {1} found!", sat.NodeId, sat.Label);
                Console.WriteLine("Setting Satellite {0} - {1} to Enabled", sat.NodeId, sat.Label);
            }

            string friendlyName = sat.Label;

            // An update that reaches its end stage adds one to the tracker's total; the first
            // upload packet (file position 0) logs which file is being sent.
            if (item.stage == FlashSatelliteStage.FlashSatelliteStage_EndUpdated)
            {
                Console.WriteLine("Finishing update on {0}", item.sFI);
                Console.WriteLine(StringLookup.GetString(39675), item.sFI);
                m_Status.AddTotalStep();
            }
            else if (item.stage == FlashSatelliteStage.FlashSatelliteStage_Uploading && item.nFilePosition == 0)
            {
                Console.WriteLine(StringLookup.GetString(39561), item.sFI);
                Console.WriteLine(StringLookup.GetString(39615), item.sFI, item.sFilename);
            }

            // A node that finishes counts as completed and is no longer started. If a stop was
            // requested, all nodes are stopped; otherwise the waiter is released only once no node
            // remains started.
            if (action == FlashAction.FlashAction_Updating)
            {
                sat.IsStarted = false;
                Console.WriteLine(" Changing State ");
                Console.WriteLine(friendlyName + StringLookup.GetString(39292), item.sFI, item.sFilename, item.sSnpNode, item.ToString());
                m_Status.CompleteStep();

                if (m_Status.State == UpdateState.Stopping)
                {
                    StopNodes(true);
                    return;
                }
                lock (this)
                {
                    if (m_Satellite.Any(s => s.IsStarted))
                    {
                        return; // the other nodes are still updating
                    }
                }
                StopNodes(false);
                m_flashFinished.Set();
            }
            else if (action == FlashAction.FlashAction_UpdateFailed)
            {
                sat.IsStarted = false;
                m_flashFinished.Set();
                Console.WriteLine(StringLookup.GetString(39216));
                Console.WriteLine(friendlyName + StringLookup.GetString(39380));

                if (m_Status.State == UpdateState.Stopping)
                {
                    StopNodes(true);
                }
            }
        }
        catch (Exception ex)
        {
            // Signals here too so a waiter is not left blocked until its timeout after an error.
            m_flashFinished.Set();
            Console.WriteLine(ex.ToString());
        }
    }

    /// <summary>
    /// Returns true if the completion event was signalled within ms milliseconds, false on timeout.
    /// </summary>
    public bool WaitForCompletion(int ms)
    {
        return m_flashFinished.WaitOne(ms);
    }

    #endregion

    /// <summary>
    /// Adding an id already present does nothing, and removing an unknown id does nothing. A node
    /// that appears during an update is started straight away. The return value is the add flag,
    /// not whether the list changed.
    /// </summary>
    private bool AddSatellite(string node, bool add, string name)
    {
        lock (this)
        {
            //Add or remove Satellite details
            if (add)
            {
                NodeEntry sat = FindNode(node);
                if (sat == null)
                {
                    sat = new NodeEntry(node, name);
                    m_Satellite.Add(sat);

                    if (m_Status.State == UpdateState.Updating)
                    {
                        StartNodes();
                    }
                }
            }
            else
            {
                NodeEntry sat = FindNode(node);
                if (sat != null)
                {
                    m_Satellite.Remove(sat);
                    Console.WriteLine(StringLookup.GetString(39405));
                }
            }
        }
        return add;
    }

    /// <summary>
    /// Holds the list lock while it waits 3 seconds before each unstarted node, so callbacks that
    /// need the lock wait too. If the engine is gone, StopNodes(false) sets Stopping first, so its
    /// call back into this method only logs and the recursion ends.
    /// </summary>
    private void StartNodes()
    {
        UpdateState state = m_Status.State;

        if (state == UpdateState.Updating)
        {
            if (m_oFE == null)
            {
                Console.WriteLine(StringLookup.GetString(39322));
                StopNodes(false);
                return;
            }

            lock (this)
            {
                foreach (NodeEntry sat in m_Satellite)
                {
                    if (!sat.IsStarted)
                    {
                        Thread.Sleep(3000);
                        string version = GetInstrumentVersion(sat.NodeId);

                        Console.WriteLine("Response from Chkupdating: " + version);

                        // When version checking is on, a node already reporting the source
                        // firmware version is skipped and the completion event is signalled.
                        if (m_bCheckVersion)
                        {
                            string hexVersion = GetHexVersion();
                            if (version == hexVersion)
                            {
                                Console.WriteLine("X Same Version so this physical instrument has already been updated and hence we don't need to start it again");
                                m_flashFinished.Set();
                                continue;
                            }
                        }

                        m_oFE.StartNode2(sat.NodeId, m_autoLock, m_callMeBack);
                        sat.IsStarted = true;
                        Console.WriteLine(sat.Label + StringLookup.GetString(39038));
                        Console.WriteLine(StringLookup.GetString(38912) + sat.NodeId);
                    }
                }
            }
            return;
        }

        if (state == UpdateState.Stopping)
        {
            Console.WriteLine(StringLookup.GetString(39410));
        }
    }

    /// <summary>
    /// Returns the engine's firmware version for the node, or a fixed text if the query throws.
    /// </summary>
    private string GetInstrumentVersion(string node)
    {
        try
        {
            return this.m_oFE.GetInstrumentFirmwareVersion(node).ToString();
        }
        catch (Exception)
        {
        }

        return "No Instrument detected";
    }

    /// <summary>
    /// Falls back to a fixed version string when the engine throws or returns null or empty.
    /// </summary>
    private string GetHexVersion()
    {
        try
        {
            string ver = this.m_oFE.GetFirmwareVersion(m_sDestination);

            if (!String.IsNullOrEmpty(ver))
            {
                return ver;
            }
        }
        catch (Exception)
        {
        }

        return "0.00+.000000";
    }
}

/// <summary>
/// Counts nodes that finished and nodes whose update ended, and stamps start and end times for
/// reporting.
/// </summary>
internal class UpdateTracker
{
    private int m_nCompleted;
    private UpdateState m_state;
    private int m_nTotal;
    /// <summary>
    /// Both times start at tick 0, so elapsed time reads as zero before any update.
    /// </summary>
    private DateTime m_startTime = new DateTime(0L);
    private DateTime m_endTime = new DateTime(0L);

    /// <summary>
    /// While Updating or Stopping the time runs up to now; otherwise it is end minus start. Only
    /// the hours, minutes and seconds parts are shown, so whole days are left out.
    /// </summary>
    public string ElapsedText
    {
        get
        {
            TimeSpan elapsed;
            if (m_state == UpdateState.Updating || m_state == UpdateState.Stopping)
            {
                elapsed = DateTime.Now - m_startTime;
            }
            else
            {
                elapsed = m_endTime - m_startTime;
            }
            return string.Format(StringLookup.GetString(38959), elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
        }
    }

    public int Completed
    {
        get { return m_nCompleted; }
    }

    public UpdateState State
    {
        get { return m_state; }
    }

    public DateTime StartTime
    {
        get { return m_startTime; }
    }

    public DateTime EndTime
    {
        get { return m_endTime; }
    }

    /// <summary>
    /// Shows the share not completed: TotalSteps 4 with 1 completed gives 3 / 4 = 0.75, shown as 75
    /// after truncation. With no positive total a separate text is returned.
    /// </summary>
    public string PercentText
    {
        get
        {
            if (TotalSteps > 0)
            {
                double fraction = (double)(TotalSteps - m_nCompleted) / TotalSteps;
                return string.Format(StringLookup.GetString(38967), (int)(fraction * 100d));
            }
            return StringLookup.GetString(38962);
        }
    }

    // 0 when every node that ended its update completed it
    public int ResultCode
    {
        // Can be negative when more completions than total steps are counted.
        get { return TotalSteps - m_nCompleted; }
    }

    /// <summary>
    /// Outside Idle one is taken off the raw count: a raw count of 3 reads as 2 while Updating or
    /// Stopping and as 3 when Idle.
    /// </summary>
    public int TotalSteps
    {
        get
        {
            if (m_state == UpdateState.Idle)
            {
                return m_nTotal;
            }
            return m_nTotal - 1;
        }
    }

    public void CompleteStep()
    {
        m_nCompleted++;
    }

    public void AddTotalStep()
    {
        m_nTotal++;
    }

    public void SetState(UpdateState state)
    {
        m_state = state;
    }

    public void MarkStart()
    {
        m_startTime = DateTime.Now;
    }

    public void MarkEnd()
    {
        m_endTime = DateTime.Now;
    }
}
