/*
 * Each test lays out a terminal folder tree under root/device, holding MobileSMARTS.exe, its
 * config and a db1 documents folder, beside an exchange folder whose appInfo.xml names instance
 * db1 and app app1. RAPI_DEVICE_DIR points the device layer at that tree, and DeviceId DEV1 is
 * written into the terminal registry through RemoteDeviceManager. The Synchronizer, bound to the
 * exchange folder, reports through ProgressChanged, whose messages and IsBusy values are
 * collected, and through WorkCompleted, whose last WorkCompleteInfo the tests read once a job call
 * returns. Its Result is null after success, the exception after failure, or the value
 * GetTerminalId read.
 */
using System;
using System.Collections.Generic;
using System.Devices;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Alnotor.MobileSMARTS;
using Xunit;

namespace Alnotor.Tests
{
    // The terminal sync utility's engine against a stand-in terminal (a folder named by RAPI_DEVICE_DIR).
    public class SynchronizerTests : IDisposable
    {
        /// <summary>
        /// One GUID-named temp folder per test holds both the terminal tree and the exchange
        /// folder, so Dispose removes both at once.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        private readonly Synchronizer sync = new Synchronizer();
        private readonly List<string> messages = new List<string>();
        private readonly List<bool> busy = new List<bool>();
        private WorkCompleteInfo completed;

        public SynchronizerTests()
        {
            // Creating DeviceDb also creates Application/MobileSMARTS above it, where the program
            // and config files are written next.
            Directory.CreateDirectory(DeviceDb);
            Directory.CreateDirectory(Path.Combine(Exchange, "Tables"));
            File.WriteAllText(Path.Combine(Device, "Application/MobileSMARTS/MobileSMARTS.exe.config"), "<configuration><appSettings /></configuration>");
            File.WriteAllText(Path.Combine(Device, "Application/MobileSMARTS/MobileSMARTS.exe"), "");
            // Id db1 matches the last folder of DeviceDb, which is where the tests expect
            // documents to be read from and sent to.
            File.WriteAllText(Path.Combine(Exchange, "appInfo.xml"), "<AppInstanceInfo><Id>db1</Id><AppId>app1</AppId></AppInstanceInfo>");
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", Device);
            // The DeviceId is kept in the .registry file of the device folder. Deleting that file
            // removes it, as one test does.
            using (var key = new RemoteDeviceManager().Devices.FirstConnectedDevice.DeviceRegistryLocalMachine.CreateSubKey("SOFTWARE\\Apps\\Alnotor MobileSMARTS"))
                key.SetValue("DeviceId", "DEV1");
            sync.DefaultFolder = Exchange;
            // IsBusy is sampled at each progress event, so the Download test can show it stays
            // true while the job reports.
            sync.ProgressChanged += (s, e) => { messages.Add(e.Message); busy.Add(sync.IsBusy); };
            // Only the last completion is kept, so a test's asserts see the job it has just
            // called.
            sync.WorkCompleted += (s, e) => completed = e;
        }

        private string Device { get { return Path.Combine(root, "device"); } }

        private string DeviceDb { get { return Path.Combine(Device, "Application/MobileSMARTS/Documents/db1"); } }

        private string Exchange { get { return Path.Combine(root, "exchange"); } }

        public void Dispose()
        {
            // Cleared so that later tests in the process do not find a device folder that is about
            // to be deleted.
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// With a modified date, the document gets one DocumentState marked Modified, carrying that
        /// date in the sortable "s" format; without a date, States is empty. For rows = 3, the
        /// declared items are p1..p3 with quantities 1..3, and CurrentItems stays empty.
        /// </summary>
        private static void WriteDocument(string file, string id, bool finished, int rows, DateTime? modified = null)
        {
            var states = modified == null ? new XElement("States") : new XElement("States", new XElement("DocumentState", new XElement("Modified", "true"), new XElement("ModifiedDate", modified.Value.ToString("s"))));
            var items = Enumerable.Range(1, rows).Select(i => new XElement("DocumentItem", new XElement("ProductId", "p" + i), new XElement("DeclaredQuantity", i)));
            new XElement("Document", new XElement("Id", id), new XElement("Finished", finished ? "true" : "false"), states,
                new XElement("DeclaredItems", items), new XElement("CurrentItems")).Save(file);
        }

        /// <summary>
        /// In demo mode, a finished document of 5 rows comes back with only 3 and leaves the
        /// terminal, while an unfinished one stays there. Exchange files go to the terminal, the
        /// products book comes back zipped, and the license with an empty signature is not placed
        /// beside the program.
        /// </summary>
        [Fact]
        public void SynchronizeBringsFinishedDocumentsInDemoModeAndSendsTheRest()
        {
            WriteDocument(Path.Combine(DeviceDb, "done1.xml"), "done1", true, 5);
            WriteDocument(Path.Combine(DeviceDb, "open1.xml"), "open1", false, 2);
            File.WriteAllText(Path.Combine(DeviceDb, "Alnotor.Warehouse.ProductsBook.xml"), "<ProductsBook />");
            File.WriteAllText(Path.Combine(DeviceDb, "products.ver"), "7");
            WriteDocument(Path.Combine(Exchange, "up1.xml"), "up1", false, 4);
            File.WriteAllText(Path.Combine(Exchange, "Alnotor.Warehouse.Environment.xml"), "<Environment />");
            File.WriteAllText(Path.Combine(Exchange, "Tables", "t1.xml"), "<DocumentTable />");
            File.WriteAllText(Path.Combine(Exchange, "lic1.xml"), "<License appId=\"app1\"><Device id=\"DEV1\" /><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\" /></License>");

            sync.Synchronize();

            Assert.Null(completed.Result);
            Assert.Contains(messages, m => m.StartsWith("Режим ДЕМО"));
            Assert.Equal(3, XDocument.Load(Path.Combine(Exchange, "done1.xml")).Root.Element("DeclaredItems").Elements().Count());
            Assert.False(File.Exists(Path.Combine(DeviceDb, "done1.xml")));
            Assert.False(File.Exists(Path.Combine(Exchange, "open1.xml")));
            Assert.True(File.Exists(Path.Combine(Exchange, "ProductsBook.zip")));
            foreach (string sent in new[] { "up1.xml", "Tables/t1.xml", "Alnotor.Warehouse.Environment.xml", "appInfo.xml", "update.txt" })
                Assert.True(File.Exists(Path.Combine(DeviceDb, sent)), sent);
            Assert.False(File.Exists(Path.Combine(Device, "Application/MobileSMARTS/lic1.xml")));
            // Once the sync is done, the .processes file in the device folder holds just
            // MobileSMARTS.exe.
            Assert.Equal("MobileSMARTS.exe", File.ReadAllText(Path.Combine(Device, ".processes")).Trim());
        }

        /// <summary>
        /// Every products file on the terminal is older and carries version 41, against 42 in the
        /// exchange folder. The new index must therefore be sent and the terminal version must
        /// become 42, even though productsDevice.ver in the temp folder already says 42.
        /// </summary>
        [Fact]
        public void SynchronizeSendsProductsBookWhenTerminalHoldsAnotherVersion()
        {
            foreach (string file in new[] { "Alnotor.Warehouse.ProductsBook.xml", "productsIndex.txt", "products.trie", "products.trie.1", "products.trie.2", "products.trie.3" })
            {
                File.WriteAllText(Path.Combine(Exchange, file), "new " + file);
                File.WriteAllText(Path.Combine(DeviceDb, file), "old");
                File.SetLastWriteTimeUtc(Path.Combine(DeviceDb, file), DateTime.UtcNow.AddDays(-1));
            }
            File.WriteAllText(Path.Combine(Exchange, "products.ver"), "42");
            File.WriteAllText(Path.Combine(DeviceDb, "products.ver"), "41");
            File.SetLastWriteTimeUtc(Path.Combine(DeviceDb, "products.ver"), DateTime.UtcNow.AddDays(-1));
            // Another terminal synchronized before left its version in the temp folder.
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Synchronizer"));
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "Synchronizer", "productsDevice.ver"), "42");

            sync.Synchronize();

            Assert.Null(completed.Result);
            Assert.Equal("42", File.ReadAllText(Path.Combine(DeviceDb, "products.ver")));
            Assert.Equal("new productsIndex.txt", File.ReadAllText(Path.Combine(DeviceDb, "productsIndex.txt")));
        }

        [Fact]
        public void UploadKeepsDocumentChangedOnTerminal()
        {
            // The terminal copy is marked modified a year ahead. Upload must leave it unchanged
            // byte for byte, while still sending up2 and writing update.txt.
            WriteDocument(Path.Combine(DeviceDb, "up1.xml"), "up1", false, 1, DateTime.UtcNow.AddYears(1));
            string onTerminal = File.ReadAllText(Path.Combine(DeviceDb, "up1.xml"));
            WriteDocument(Path.Combine(Exchange, "up1.xml"), "up1", false, 6);
            WriteDocument(Path.Combine(Exchange, "up2.xml"), "up2", false, 2);

            sync.Upload();

            Assert.Null(completed.Result);
            // Description names the job that completed.
            Assert.Equal("Upload", completed.Description);
            Assert.Equal(onTerminal, File.ReadAllText(Path.Combine(DeviceDb, "up1.xml")));
            Assert.True(File.Exists(Path.Combine(DeviceDb, "up2.xml")));
            Assert.True(File.Exists(Path.Combine(DeviceDb, "update.txt")));
        }

        [Fact]
        public void DownloadIsBusyAndBringsFinishedDocuments()
        {
            WriteDocument(Path.Combine(DeviceDb, "done1.xml"), "done1", true, 2);

            sync.Download();

            Assert.Null(completed.Result);
            // Every progress event raised during Download must have seen IsBusy true.
            Assert.All(busy, Assert.True);
            Assert.True(File.Exists(Path.Combine(Exchange, "done1.xml")));
            Assert.True(File.Exists(Path.Combine(DeviceDb, "update.txt")));
        }

        [Fact]
        public void DownloadOfADocumentThatFailsToLoadBringsTheOthersAndEndsInItsError()
        {
            // Truncated XML that cannot load, beside a good finished document. done1 still arrives
            // and update.txt is still written, but the job ends with the load error as its Result,
            // and without the message fragment checked below.
            File.WriteAllText(Path.Combine(DeviceDb, "a_broken.xml"), "<Document><Id>");
            WriteDocument(Path.Combine(DeviceDb, "done1.xml"), "done1", true, 2);

            sync.Download();

            Assert.NotNull(completed.Result);
            Assert.DoesNotContain(messages, m => m.Contains("не содержит базы данных"));
            Assert.True(File.Exists(Path.Combine(Exchange, "done1.xml")));
            Assert.True(File.Exists(Path.Combine(DeviceDb, "update.txt")));
        }

        [Fact]
        public void GetTerminalIdReadsDeviceCode()
        {
            // The device code is both returned and passed on as the completion Result.
            Assert.Equal("DEV1", sync.GetTerminalId());
            Assert.Equal("DEV1", completed.Result);
        }

        [Fact]
        public void SynchronizeWithoutDeviceIdAsksForIt()
        {
            WriteDocument(Path.Combine(DeviceDb, "done1.xml"), "done1", true, 5);
            // Without the .registry file the terminal has no DeviceId. The job ends in
            // MissingDeviceIdException, and done1 stays on the terminal.
            File.Delete(Path.Combine(Device, ".registry"));

            sync.Synchronize();

            Assert.IsType<Alnotor.Licensing.MissingDeviceIdException>(completed.Result);
            Assert.True(File.Exists(Path.Combine(DeviceDb, "done1.xml")));
        }

        [Theory]
        [InlineData("no folder", "Не задана ни одна папка для обмена.", "Synchronize")]
        [InlineData("no appInfo.xml", "Папка обмена для подключенного терминала не содержит файла appInfo.xml.", "Synchronize")]
        [InlineData("no terminal", "Ошибка определения папки обмена для подключенного ТСД.", "Synchronize")]
        [InlineData("no appInfo.xml", "Папка обмена для подключенного терминала не содержит файла appInfo.xml.", "Upload")]
        [InlineData("no appInfo.xml", "Папка обмена для подключенного терминала не содержит файла appInfo.xml.", "Download")]
        public void SynchronizeReportsWhatIsMissing(string missing, string message, string job)
        {
            // Each row removes one precondition: the default folder, appInfo.xml in the exchange
            // folder, or the device folder variable, which leaves no connected terminal.
            if (missing == "no folder")
                sync.DefaultFolder = null;
            if (missing == "no appInfo.xml")
                File.Delete(Path.Combine(Exchange, "appInfo.xml"));
            if (missing == "no terminal")
                Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);

            // The job is looked up by name as a public parameterless method and then invoked.
            typeof(Synchronizer).GetMethod(job).Invoke(sync, null);

            // Each failure yields a SyncException whose message starts with the expected text, and
            // IsBusy is false again afterwards.
            Assert.StartsWith(message, Assert.IsType<SyncException>(completed.Result).Message);
            Assert.False(sync.IsBusy);
        }
    }
}
