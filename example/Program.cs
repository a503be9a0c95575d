using System;
using CalleRex;
using TrimbleFICOMDriver;

// Connects to the instrument, reads its information, checks its battery and disconnects.
internal static class Program
{
    private static void Main()
    {
        // the installer's part: FICOM registers its type library
        FicomSetup.RegisterTypeLibrary();

        OrionOperations orion = OrionOperations.CreateInstance();
        orion.OnReportStatus += status => Console.WriteLine("STATUS " + status);
        orion.OnReportResult += result => Console.WriteLine("RESULT " + result);
        orion.OnReportProgress += percentage => Console.WriteLine("PROGRESS " + percentage);

        orion.Connect();
        orion.GetInstrumentInfo();
        Console.WriteLine("BATTERY OK " + orion.IsBatteryOk());
        orion.Disconnect();
    }
}
