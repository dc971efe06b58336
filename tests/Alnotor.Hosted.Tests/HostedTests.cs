/*
 * The code that other programs load, driven as its hosts drive it: the scanner-driver proxy (004) forwarding to a
 * native driver (a fake add-in here) or, with a stand-in terminal connected (RAPI_DEVICE_DIR), emulating it; the
 * diagnostics library (006) writing its CSV and running a test script (keys go to the native stand-in's log); the
 * table slicer connector (009) through its type converter and editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.InteropServices.ComTypes;
using Alnotor.Connectivity.TableSlicerConnector;
using Alnotor.Diagnostics;
using Alnotor.Opticon.PassthroughDriver;
using Alnotor.Opticon.PassthroughDriver.Interfaces;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Design;
using Xunit;
using Environment = System.Environment;

namespace Alnotor.Hosted.Tests
{
    /// <summary>
    /// FakeDriver serves as both the add-in interface and IDispatch. It records every property get
    /// or set and every call in Calls, so tests can assert which calls reached the native side and
    /// in what order. It reports one property, "Port", at number 1 and one method, "Beep", at
    /// number 2, whatever name is asked. Properties read as 42, and functions and Invoke return
    /// "done".
    /// </summary>
    public class FakeDriver : ILanguageExtender, IDispatch
    {
        /// <summary>
        /// Entries look like "get 1", "set 1=7", "proc 2" or "func 2(a,b)".
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// A single proxy instance is kept, so a test can check with Assert.Same that this exact
        /// object came back through the driver.
        /// </summary>
        public readonly ITypeInfo TypeInfo = (ITypeInfo)new NoCalls().GetTransparentProxy();

        // A type info the proxy only passes on and logs (ToString).
        private class NoCalls : RealProxy
        {
            public NoCalls() : base(typeof(ITypeInfo)) { }
            /// <summary>
            /// Every intercepted call returns the string "type info", with no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage msg) { return new ReturnMessage("type info", null, 0, null, (IMethodCallMessage)msg); }
        }

        public void RegisterExtensionAs(ref string name) { name = "Scanner"; }
        public void GetNProps(ref int count) { count = 1; }
        public void FindProp(string name, ref int number) { number = 1; }
        public void GetPropName(int number, int alias, ref string name) { name = "Port"; }
        public void GetPropVal(int number, ref object value) { Calls.Add("get " + number); value = 42; }
        public void SetPropVal(int number, ref object value) { Calls.Add("set " + number + "=" + value); }
        public void IsPropReadable(int number, ref bool readable) { readable = true; }
        public void IsPropWritable(int number, ref bool writable) { writable = true; }
        public void GetNMethods(ref int count) { count = 1; }
        public void FindMethod(string name, ref int number) { number = 2; }
        public void GetMethodName(int number, int alias, ref string name) { name = "Beep"; }
        public void GetNParams(int number, ref int count) { count = 1; }
        public void GetParamDefValue(int number, int param, ref object value) { }
        public void HasRetVal(int number, ref bool has) { has = true; }
        public void CallAsProc(int number, ref Array parameters) { Calls.Add("proc " + number); }
        public void CallAsFunc(int number, ref object ret, ref Array parameters)
        {
            // Parameters are joined with commas, so a call with ["a"] records "func 2(a)".
            Calls.Add("func " + number + "(" + string.Join(",", parameters.Cast<object>()) + ")");
            ret = "done";
        }
        public void GetTypeInfoCount(out int count) { count = 1; }
        public void GetTypeInfo(uint index, int lcid, out ITypeInfo info) { info = TypeInfo; }
        public void GetIDsOfNames(ref Guid iid, string[] names, int count, int lcid, int[] ids) { }
        public void Invoke(int id, ref Guid iid, uint lcid, ushort flags, ref DISPPARAMS parameters, out object result, ref EXCEPINFO exception, IntPtr[] argErr)
        {
            result = "done";
        }
    }

    /// <summary>
    /// Each test gets a new native driver and a unique device folder path. Only the tests that
    /// create the folder and set RAPI_DEVICE_DIR need Dispose to clear them.
    /// </summary>
    public class HostedTests : IDisposable
    {
        private readonly string device = Path.Combine(Path.GetTempPath(), "terminal-" + Guid.NewGuid().ToString("N"));
        private readonly FakeDriver native = new FakeDriver();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            if (Directory.Exists(device))
                Directory.Delete(device, true);
        }

        /// <summary>
        /// The broker wraps the native driver and maps number 1 to "Port" and number 2 to "Beep",
        /// so calls made by number and by name resolve to the same member.
        /// </summary>
        private RequestBrocker Brocker()
        {
            var brocker = new RequestBrocker(native);
            brocker.StoreProperty(1, "Port");
            brocker.StoreMethod(2, "Beep");
            return brocker;
        }

        [Fact]
        public void WithoutAProductTerminalCallsGoToTheNativeDriver()
        {
            RequestBrocker brocker = Brocker();
            object value = null;
            // With no device folder, the read goes to the native driver, which records "get 1" and
            // returns 42.
            brocker.GetProperty(1, ref value);
            Array parameters = new object[] { "a" };
            object ret = null;
            brocker.CallFunc(2, ref parameters, ref ret);
            object[] byName = { "b" };
            // The call by name resolves "Beep" to number 2 and is sent as a function call,
            // recording "func 2(b)" rather than a procedure call.
            brocker.CallMethod("Beep", ref byName);

            Assert.Equal(42, value);
            Assert.Equal("done", ret);
            Assert.Equal(new[] { "get 1", "func 2(a)", "func 2(b)" }, native.Calls);
        }

        [Fact]
        public void WithAProductTerminalTheEmulatorServesTheHost()
        {
            Directory.CreateDirectory(device);
            // With the device folder set, the broker serves the host from its emulator instead of
            // the native driver.
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", device);
            RequestBrocker brocker = Brocker();
            object port = 7;
            brocker.SetProperty(1, ref port);
            object read = null;
            brocker.GetProperty(1, ref read);
            Array parameters = new object[0];
            object ret = null;
            brocker.CallFunc(2, ref parameters, ref ret);

            Assert.Empty(native.Calls);
            // The emulator stores the 7 written earlier and returns it, rather than the native 42,
            // and answers Beep with true.
            Assert.Equal(7, read);
            Assert.Equal(true, ret);

            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            // After the variable is cleared, the same broker still calls the emulator. The
            // emulator now returns false and puts a disconnected-terminal text into its result
            // description property.
            brocker.CallFunc(2, ref parameters, ref ret);
            object description = null;
            DeviceEmulator.Instance.GetProperty(DeviceEmulator.ResultDescriptionProperty, ref description);
            Assert.Equal(false, ret);
            Assert.Equal("Терминал Mobile SMARTS отключён", description);
        }

        [Fact]
        public void ProxyReportsItsStateAndLogWhenTheNativeDriverCannotLoad()
        {
            // No native driver can be loaded here, so construction records its exception in the
            // log and the state string ends with "Object null".
            var driver = new PassthroughDriver();

            Assert.EndsWith("Object null", driver.ProxyState());
            Assert.Contains("exception in constructor", driver.GetLog());
        }

        [Fact]
        public void ProxyLogsACallWithoutParameters()
        {
            Directory.CreateDirectory(device);
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", device);
            var driver = new PassthroughDriver();
            // The native driver, as FileLoader hands it in on Windows.
            typeof(PassthroughDriver).GetField("comObject", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, native);
            int number = 0;
            driver.FindMethod("Beep", ref number);
            object ret = null;
            Array parameters = new object[0];
            driver.CallAsFunc(number, ref ret, ref parameters);

            // With the device present, the emulator answers Beep with True. Because the parameter
            // list is empty, nothing follows "params " before the line break.
            Assert.Contains("returning True from Beep, params " + Environment.NewLine, driver.GetLog());
        }

        [Fact]
        public void ProxyHandsTheInnerObjectsIDispatchResultsToItsCaller()
        {
            var driver = new PassthroughDriver();
            typeof(PassthroughDriver).GetField("comObject", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, native);
            int count;
            driver.GetTypeInfoCount(out count);
            ITypeInfo info;
            driver.GetTypeInfo(0, 0, out info);
            Guid iid = Guid.Empty;
            var parameters = new DISPPARAMS();
            var exception = new EXCEPINFO();
            object result;
            // Without a device folder, the IDispatch calls pass through to the native object: its
            // count of 1, its own type info object and its "done" result.
            driver.Invoke(1, ref iid, 0, INVOKEKIND.INVOKE_FUNC, ref parameters, out result, ref exception, null);

            Assert.Equal(1, count);
            Assert.Same(native.TypeInfo, info);
            Assert.Equal("done", result);
        }

        [Fact]
        public void DriverSettingsAreSavedAndLoaded()
        {
            string file = Path.GetTempFileName();
            new Settings { FileName = "/drivers/scanner.dll", Guid = "G" }.Save(file);

            Assert.Equal("/drivers/scanner.dll", Settings.Load(file).FileName);
            // Loading a file that does not exist returns null instead of throwing.
            Assert.Null(Settings.Load(file + ".missing"));
            File.Delete(file);
        }

        /// <summary>
        /// This records the barcodes the script scans. The database folder it reports is the device
        /// folder, where the product index is read.
        /// </summary>
        private class CoreUtils : ICoreUtils
        {
            public readonly List<string> Scans = new List<string>();
            public string Folder;

            public void PerformScan(string barcode) { Scans.Add(barcode); }
            public void PrintMemory(string addInfo) { }
            public string GetDataBaseFolder() { return Folder; }
        }

        [Fact]
        public void ActionTimesAreAppendedToTheCsvBesideTheLibrary()
        {
            // The CSV sits beside the diagnostics assembly and keeps collecting rows across runs,
            // so the test looks for its own row by a fresh id.
            string csv = Path.Combine(Path.GetDirectoryName(typeof(ExternalInterface).Assembly.Location), "ActionDiagnostics.csv");
            string id = Guid.NewGuid().ToString("N");

            ExternalInterface.OnActionBegin(id, "Save", "Doc.SaveAction");
            ExternalInterface.OnActionEnd(id);

            string[] lines = File.ReadAllLines(csv);
            Assert.StartsWith("Начало;Конец;ИД;", lines[0]);
            // The row for this id must contain the action name and its full name between
            // semicolons.
            Assert.Contains(lines, l => l.Contains(";" + id + ";Save;Doc.SaveAction;") && l.EndsWith(";1;" + l.Split(';')[7] + ";" + l.Split(';')[8] + ";"));
        }

        [Fact]
        public void TestScriptScansTypesAndStopsAtItsCounter()
        {
            string folder = Path.GetDirectoryName(typeof(ExternalInterface).Assembly.Location);
            string keys = Path.GetTempFileName();
            Directory.CreateDirectory(device);
            // The first line cannot be parsed and is skipped. The second line holds an id, a name
            // and a barcode separated by bars, followed by a tab and 0.
            File.WriteAllText(Path.Combine(device, "productsIndex.txt"), "bad line\np1|Молоко|4600000000017\t0\n");
            // The handler for action "Scan" runs a scan and then types "Ok.". StopCounter 2 with
            // RunCounter 0 lets it run only twice.
            File.WriteAllText(Path.Combine(folder, "TestScript.xml"), "<TestScript><Handlers><OnActionHandler><ActionIdOrName>Scan</ActionIdOrName>"
                + "<SmartScript>scan;enterstring,Ok.</SmartScript><StopCounter>2</StopCounter><RunCounter>0</RunCounter></OnActionHandler></Handlers></TestScript>");
            var utils = new CoreUtils { Folder = device };
            ExternalInterface.CoreUtils = utils;
            // Simulated keystrokes are logged to this file as "key flags" lines.
            Environment.SetEnvironmentVariable("KEYBD_EVENT_LOG", keys);
            try
            {
                // Three actions with a stop count of 2 give two runs. Each run scans the only
                // barcode in the index.
                for (int i = 0; i < 3; i++)
                    ExternalInterface.OnActionEndWait("x", "Scan", "Client.Scan");
            }
            finally
            {
                Environment.SetEnvironmentVariable("KEYBD_EVENT_LOG", null);
                ExternalInterface.CoreUtils = null;
            }

            Assert.Equal(new[] { "4600000000017", "4600000000017" }, utils.Scans);
            // Typing "Ok." logs Shift down (16), O down and up (79), Shift up, K down and up (75),
            // then period down and up (190); flag 2 marks key up. That is 8 lines per run.
            Assert.Equal(new[] { "16 0", "79 0", "79 2", "16 2", "75 0", "75 2", "190 0", "190 2" }, File.ReadAllLines(keys).Take(8));
            // Two runs of 8 lines each give 16 lines.
            Assert.Equal(16, File.ReadAllLines(keys).Length);
            File.Delete(keys);
        }

        [Fact]
        public void ProductIndexWithoutABarcodeGivesNone()
        {
            Directory.CreateDirectory(device);
            // Besides the unparsable line and an empty line, the only product line has an id and a
            // name but no barcode field.
            File.WriteAllText(Path.Combine(device, "productsIndex.txt"), "bad line\n\np1|Молоко\t0\n");
            ExternalInterface.CoreUtils = new CoreUtils { Folder = device };
            // The index keeps its reader and file name once found: the test starts and ends without them.
            var kept = new[] { typeof(ProductIndexData).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static),
                typeof(ProductIndexData).GetField("_indexFileName", BindingFlags.NonPublic | BindingFlags.Static) };
            try
            {
                foreach (var field in kept)
                    field.SetValue(null, null);
                // With no barcode anywhere in the index, the next barcode is an empty string.
                Assert.Equal("", ProductIndexData.Instance.GetNextBarcode());
            }
            finally
            {
                foreach (var field in kept)
                    field.SetValue(null, null);
                ExternalInterface.CoreUtils = null;
            }
        }

        [Fact]
        public void ConnectorPropertyIsEditedThroughItsConverterAndEditor()
        {
            var connector = new TableSlicerConnector();
            PropertyDescriptor property = TypeDescriptor.GetProperties(connector)["OnErrorBehaviour"];

            // Standard values come from the converter. Parsing is case-insensitive ("none" becomes
            // "None"), and a value that is not listed throws ArgumentException.
            Assert.Equal(new[] { "FullTable", "None" }, property.Converter.GetStandardValues().Cast<string>());
            property.SetValue(connector, property.Converter.ConvertFromString("none"));
            Assert.Equal("None", connector.OnErrorBehaviour);
            Assert.Throws<ArgumentException>(() => property.Converter.ConvertFromString("half"));
            // The property's editor is an enum drop-down. The class carries a Russian display name
            // for designers.
            Assert.IsAssignableFrom<EnumTypeEditor>(property.GetEditor(typeof(UITypeEditor)));
            Assert.Equal(UITypeEditorEditStyle.DropDown, ((UITypeEditor)property.GetEditor(typeof(UITypeEditor))).GetEditStyle());
            Assert.Equal("Плагин разделения дополнительных таблиц", ((DisplayTypeNameAttribute)Attribute.GetCustomAttribute(typeof(TableSlicerConnector), typeof(DisplayTypeNameAttribute))).DisplayName);
        }
    }
}
