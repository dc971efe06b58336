// Plays the mobile client for Alnotor.Diagnostics: it hands in its ICoreUtils, reports an action's begin and end
// (ActionDiagnostics.csv is written beside the library) and runs a TestScript.xml that it writes, with the
// BarcodeList.txt and the database's productsIndex.txt the scan command reads.
//   KEYBD_EVENT_LOG=keys.txt mono DiagnosticsExample.exe
using System;
using System.IO;
using Alnotor.Diagnostics;

namespace DiagnosticsExample
{
    public class Program : ICoreUtils
    {
        private readonly string database = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "database");

        public void PerformScan(string barcode)
        {
            Console.WriteLine("scan " + barcode);
        }

        public void PrintMemory(string addInfo)
        {
            Console.WriteLine("memory " + GC.GetTotalMemory(false) + " " + addInfo);
        }

        public string GetDataBaseFolder()
        {
            return database;
        }

        public static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var client = new Program();
            Directory.CreateDirectory(client.database);
            File.WriteAllText(Path.Combine(client.database, "productsIndex.txt"), "p1|Молоко|4600000000017\t0\np2|Хлеб|4600000000024\t1\n");
            File.WriteAllText(Path.Combine(folder, "BarcodeList.txt"), "2000000000015\n");
            File.WriteAllText(Path.Combine(folder, "TestScript.xml"), "<TestScript><Handlers><OnActionHandler><ActionIdOrName>Scan</ActionIdOrName>"
                + "<SmartScript>scan;scan,123;enterstring,OK;presskey,13;sleep,10</SmartScript><StopCounter>2</StopCounter><RunCounter>0</RunCounter></OnActionHandler></Handlers></TestScript>");
            ExternalInterface.CoreUtils = client;

            ExternalInterface.OnActionBegin("a1", "Scan", "Client.ScanAction");
            ExternalInterface.OnActionEnd("a1");
            for (int i = 0; i < 3; i++)
                ExternalInterface.OnActionEndWait("a1", "Scan", "Client.ScanAction");

            Console.Write(File.ReadAllText(Path.Combine(folder, "ActionDiagnostics.csv")));
        }
    }
}
