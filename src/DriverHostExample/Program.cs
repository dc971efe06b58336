// Plays the host application for the driver proxy (ProgId Addin.PDX45): creates it as the host's native add-in
// protocol does and goes through Init, RegisterExtensionAs, the property and method enumeration, a property get and
// set, a function call, ProxyState and GetLog. The native scanner driver is a Windows DLL, so here each call that
// needs it reports its failure and the run goes on.
//   mono DriverHostExample.exe
using System;
using Alnotor.Opticon.PassthroughDriver;

namespace DriverHostExample
{
    public static class Program
    {
        private static void Call(string what, Action call)
        {
            try
            {
                call();
                Console.WriteLine(what + ": OK");
            }
            catch (Exception ex)
            {
                Console.WriteLine(what + ": " + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static void Main()
        {
            var driver = new PassthroughDriver();
            Call("Init", () => driver.Init(new object()));
            string name = "";
            Call("RegisterExtensionAs", () => driver.RegisterExtensionAs(ref name));
            int props = 0, methods = 0, number = 0;
            Call("GetNProps", () => driver.GetNProps(ref props));
            Call("GetNMethods", () => driver.GetNMethods(ref methods));
            Call("FindProp DeviceEnabled", () => driver.FindProp("DeviceEnabled", ref number));
            object value = true;
            Call("SetPropVal", () => driver.SetPropVal(number, ref value));
            Call("GetPropVal", () => driver.GetPropVal(number, ref value));
            object result = null;
            Array parameters = new object[0];
            Call("CallAsFunc", () => driver.CallAsFunc(0, ref result, ref parameters));
            Console.WriteLine("ProxyState: " + driver.ProxyState());
            Console.Write("GetLog:" + Environment.NewLine + driver.GetLog());
        }
    }
}
