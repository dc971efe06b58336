/*
 * Wraps a COM driver object loaded from the file and class id in Settings, and presents itself to
 * COM under its own class id. IDispatch calls and most ILanguageExtender queries are forwarded to
 * the wrapped object, with log lines written around them. Property values and procedure or
 * function calls go instead through a RequestBrocker, which either forwards them or routes them to
 * an emulator. FindProp, GetPropName, FindMethod and GetMethodName record number-to-name pairs in
 * the broker, and the value and call paths depend on those records.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using Alnotor.Opticon.PassthroughDriver.Interfaces;
using System.Runtime.InteropServices.ComTypes;

namespace Alnotor.Opticon.PassthroughDriver
{
    /// <summary>
    /// Don't ever define methods in this class other than those in interfaces
    /// </summary>
    
    [Guid("349988BC-2594-46cf-BE83-1F09C25617F0")]
    [ProgId("Addin.PDX45")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IMyEvents))]
    public class PassthroughDriver : IProxyObject, IInitDone, ILanguageExtender
    {
        /// <summary>
        /// Both Internal* properties use 'as', so they return null instead of throwing when nothing
        /// was loaded or the object lacks the interface. The IInitDone and ILanguageExtender
        /// members call through them directly.
        /// </summary>
        private IInitDone InternalInitDone
        {
            get
            {
                return comObject as IInitDone;
            }
        }

        private ILanguageExtender InternalLanguageExtender
        {
            get
            {
                return comObject as ILanguageExtender;
            }
        }

        

        /// <summary>
        /// Only reported through InnerGuid and ProxyState. The object that actually gets loaded is
        /// chosen by Settings.Guid, not by this value.
        /// </summary>
        string classGuid = "A26A3C1E-9DC9-11D3-9DB9-0000E8DBEDCE";
        /// <summary>
        /// Grows for the life of the instance, with one line appended per log call.
        /// </summary>
        private string logData = "";

        private object comObject;

        /// <summary>
        /// Shared by all instances and read only through CurrentInstance.
        /// </summary>
        static int currentInstatnce=0;
        int instance;
        private RequestBrocker brocker;
        private object connection;

        static object CILocker = new object();

        /// <summary>
        /// Post-increment under the lock: the first caller gets 0 and leaves the counter at 1, so
        /// two threads constructing at once never get the same number.
        /// </summary>
        static int CurrentInstance
        {
            get
            {
                lock (CILocker)
                {
                    return currentInstatnce++;
                }
            }
        }

        /// <summary>
        /// Failures while resolving assemblies, starting the log, reading settings or loading the
        /// object are caught and logged. Construction then continues to the broker step.
        /// </summary>
        public PassthroughDriver()
        {
            try
            {
                Common.AssemblyAllPathsResolver.FileFinder = new Func<string,string>(Common.AssemblyAllPathsResolver.ProgramFilesDirectoryScanner);
                Common.AssemblyAllPathsResolver.Register();
                instance = CurrentInstance;
                LogInit();
                log("starting constructor");
                var settings = Settings.Load();
                // A null result skips the checks below. The IDispatch members then do nothing,
                // report zero type infos, and ProxyState shows 'null'.
                comObject = FileLoader.LoadObject(settings.FileName,settings.Guid);
                if (comObject!=null)
                {
                    // somehow an type info sneaks in, thats not good.
                    if(comObject is Tuple<UCOMITypeInfo,object>)
                        comObject = ((Tuple<UCOMITypeInfo,object>) comObject).Item2;
                    // This block only logs the outcome. An object lacking either interface is
                    // still kept, and the matching Internal* property then returns null.
                    if (comObject is IInitDone && comObject is ILanguageExtender)
                    {
                        log("object OK");

                        

                    }
                    else {
                      // Each interface is shown as present (empty word) or 'not'. For example, an
                      // object with IInitDone only logs 'Object is  IInitDone and  not
                      // ILanguageExtender'.
                      log(string.Format("Object is {0} IInitDone and  {1} ILanguageExtender",(comObject is IInitDone)?"":"not", (comObject is ILanguageExtender)?"":"not"));}
                }
            }
            catch (Exception ex)
            {
                log(string.Format("exception in constructor {0}: {1}", ex.GetType(), ex.Message));
            }
            
            log("RequestBrocker");
            // Placed outside the try so a broker exists even after a failed load. In that case it
            // receives a null extender.
            brocker = new RequestBrocker(InternalLanguageExtender);
            log("constructor ended");
        }

        #region ProxyObject members, open to COM
        /// <summary>
        /// Setting this changes only what ProxyState reports; no object is reloaded.
        /// </summary>
        public string InnerGuid
        {
            get
            {
                return classGuid;
            }
            set
            {
                classGuid = value;
            }
        }

        /// <summary>
        /// Reports OK whenever comObject is non-null, even if the object lacks the expected
        /// interfaces.
        /// </summary>
        public string ProxyState()
        {
            return string.Format("GUID ({0}) Object {1}",
                InnerGuid, comObject == null ? "null" : "OK");
        }

        public string GetLog()
        {
            return logData;
        }

        #endregion

        #region IDispatch members

        /// <summary>
        /// Null when nothing is loaded or the object has no IDispatch. Each IDispatch member below
        /// checks it and otherwise does nothing, or returns zero or null.
        /// </summary>
        IDispatch InnerIDispatch
        {
            get
            {
                return this.comObject as IDispatch;
            }
        }

        /// <summary>
        /// Forwards the name-to-dispatch-id lookup. rgDispId is filled by the wrapped object, or
        /// left untouched when there is none.
        /// </summary>
        public void GetIDsOfNames(ref Guid iid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)] string[] names, int cNames, int lcid, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 2)] int[] rgDispId)
        {
            log(string.Format(" call GetIdsOfNames"));
            if (InnerIDispatch != null)
            {
                log(string.Format("GetIdsOfNames {0}, {1}, {2}, {3} ", iid,string.Join(",",names), cNames, lcid));
                InnerIDispatch.GetIDsOfNames(ref iid, names, cNames, lcid, rgDispId);
                log(string.Format("GetIdsOfNames returned {0} ", string.Join(",", rgDispId.Select((par) => { return string.Format("{0}", par); }))));

            }
        }

        public void GetTypeInfoCount(out int pctinfo)
        {
            log(string.Format(" call GetTypeInfoCount"));
            if(InnerIDispatch!=null)
            {
                InnerIDispatch.GetTypeInfoCount(out pctinfo);                
                log(string.Format("GetTypeInfoCount returning {0}", pctinfo));
            }
            else
            pctinfo=0;
        }

        public void GetTypeInfo(UInt32 iTInfo, Int32 lcid, out  ITypeInfo info)
        {
            log(string.Format(" call GetTypeInfo  {0}, {1}", iTInfo, lcid));
            if (InnerIDispatch!=null)
            {
                InnerIDispatch.GetTypeInfo(iTInfo, lcid, out info);
                log(string.Format("GetTypeInfo returned info {0}", info));
            }
            else
            info = null;
        }

        /// <summary>
        /// pvarResult is set first because an out parameter must be assigned on every path,
        /// including when there is nothing to forward to.
        /// </summary>
        public void Invoke(
            Int32 dispIdMember
            , ref Guid riid, UInt32 lcid
            , System.Runtime.InteropServices.ComTypes.INVOKEKIND wFlags, ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams
            , out object pvarResult, ref System.Runtime.InteropServices.ComTypes.EXCEPINFO pExcepInfo, IntPtr[] puArgErr)
        {
            pvarResult = null;
            log(string.Format(" call Invoke"));
            if (InnerIDispatch != null)
            {

                log(string.Format("Invoke  {0}, {1}, {2}, {3},  {4} ", dispIdMember, riid, lcid, wFlags, pDispParams));
                // The INVOKEKIND flags are cast to ushort to match the inner IDispatch signature.
                InnerIDispatch.Invoke(
                    dispIdMember
                    , ref riid
                    , lcid
                    , (ushort)wFlags
                    , ref pDispParams
                    , out pvarResult
                    , ref pExcepInfo
                    , puArgErr);
                // The DISPPARAMS and EXCEPINFO structs and the pointer array are formatted by
                // ToString, so the log shows their type names rather than their contents.
                log(string.Format("Invoke  returned {0}, {1}, {2} ", pvarResult, pExcepInfo, puArgErr));

            }

        }
        #endregion
        /// <summary>
        /// Creates the Alnotor folder if needed and points the file log at Logs\passthrough.log
        /// inside it.
        /// </summary>
        void LogInit()
        {
            var folder = Settings.AlnotorFolder;
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            // The variable is reused: after both Combine calls it holds the full file path, not a
            // folder.
            folder = System.IO.Path.Combine(folder, "Logs");
            folder = System.IO.Path.Combine(folder, "passthrough.log");
            Log.Initialize(folder, false, "All", false, null);
        }        

        /// <summary>
        /// Each message goes both to the in-memory text returned by GetLog and to the file log.
        /// </summary>
        private void log(string text)
        {
            logData += text + Environment.NewLine;
            Log.Write(text);
        }

        #region  IInitDone members
        /// <summary>
        /// The connection is stored before forwarding so that Done can drop it. Exceptions from the
        /// wrapped Init, including those from a null wrapped object, are logged and not rethrown.
        /// </summary>
        public void Init([MarshalAs(UnmanagedType.IDispatch)] object pConnection)
        {
            connection = pConnection;
            log(string.Format("init {0}",pConnection.GetType()));
            try{
                InternalInitDone.Init(pConnection);
                log("init OK");
            }catch(Exception ex)
            {
                log(string.Format("Exception {0}: {1}", ex.GetType(), ex.Message));
            }

        }
        /// <summary>
        /// Unlike Init, nothing here is caught, so a failure in the wrapped Done reaches the caller
        /// with connection still set. The collection and finalizer wait run after the reference is
        /// dropped.
        /// </summary>
        public void Done()
        {
            log("done");
            InternalInitDone.Done();
            log("done OK");

            connection = null;

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        /// <summary>
        /// Logs the array before and after the forwarded call. Only the logging is guarded, so a
        /// failure in the wrapped GetInfo propagates. Each element appears as 'Type-&gt;value' or
        /// 'NULL'; for example, a boxed 2000 shows as 'System.Int32-&gt;2000'.
        /// </summary>
        public void GetInfo(ref object[] pInfo)
        {
            try
            {
                if (pInfo != null)
                {
                    log(string.Format("getinfo {0}", string.Join(",", pInfo.Select((ob)=>ob==null?"NULL": ob.GetType() + "->" + ob.ToString()).ToArray())));

                }
                else
                {
                    log("getinfo NULL");
                }
            }
            catch (Exception ex)
            {
                log(string.Format("Exception {0}: {1}", ex.GetType(), ex.Message));
            }
            InternalInitDone.GetInfo(ref pInfo);
            try
            {
                if (pInfo != null)
                {
                    log(string.Format("getinfo OK {0}", string.Join(",", pInfo.Select((ob) => ob == null ? "NULL" : ob.GetType() + "->" + ob.ToString()).ToArray())));

                }
                else
                {
                    log("getinfo NULL");

                }
            }
            catch (Exception ex)
            {
                log(string.Format("Exception {0}: {1}", ex.GetType(), ex.Message));
            }
        }

        #endregion
        #region ILanguageExtender members
        /// <summary>
        /// The wrapped object chooses the extension name, which comes back through the ref
        /// parameter and is then logged.
        /// </summary>
        public void RegisterExtensionAs(ref string bstrExtensionName)
        {
            InternalLanguageExtender.RegisterExtensionAs(ref bstrExtensionName);
            log(string.Format("registered as {0}", bstrExtensionName));
        }
        public void GetNProps(ref Int32 plProps)
        {
            log("requesting number of  props.");
            InternalLanguageExtender.GetNProps(ref plProps);

            log(string.Format("number of  props is {0}.", plProps));
        }

        /// <summary>
        /// Records the number the wrapped driver returns against the requested name. This lets the
        /// broker later resolve this property by number or by name.
        /// </summary>
        public void FindProp(string bstrPropName, ref Int32 plPropNum)
        {
            InternalLanguageExtender.FindProp(bstrPropName, ref plPropNum);
            brocker.StoreProperty(plPropNum, bstrPropName);
        }

        /// <summary>
        /// Alias 0 is stored as the name the broker resolves by; other alias indices are kept in
        /// its separate alias tables.
        /// </summary>
        public void GetPropName(Int32 lPropNum, Int32 lPropAlias, ref string pbstrPropName)
        {
            InternalLanguageExtender.GetPropName(lPropNum, lPropAlias, ref pbstrPropName);
            if (lPropAlias == 0)
            {
                brocker.StoreProperty(lPropNum, pbstrPropName);
            }
            else
            {
                brocker.StorePropertyAlias(lPropNum, pbstrPropName);
            }
        }

        /// <summary>
        /// The broker reads the value from the wrapped driver or the emulator, depending on its
        /// mode. The log line looks the number up in Props, so FindProp or GetPropName must have
        /// recorded it first.
        /// </summary>
        public void GetPropVal(Int32 lPropNum, ref object pvarPropVal)
        {
            brocker.GetProperty(lPropNum, ref pvarPropVal);
            
            log(string.Format("get prop {0}:{1}", brocker.Props[lPropNum], pvarPropVal));
        }

        public void SetPropVal(Int32 lPropNum, ref object varPropVal)
        {
            brocker.SetProperty(lPropNum, ref varPropVal);
            log(string.Format("set prop {0}:{1}", brocker.Props[lPropNum], varPropVal));
        }

        /// <summary>
        /// Readability and writability always come from the wrapped driver, even when the broker
        /// serves values from the emulator.
        /// </summary>
        public void IsPropReadable(Int32 lPropNum, ref bool pboolPropRead)
        {
            InternalLanguageExtender.IsPropReadable(lPropNum, ref pboolPropRead);
        }

        public void IsPropWritable(Int32 lPropNum, ref bool pboolPropWrite)
        {
            InternalLanguageExtender.IsPropWritable(lPropNum, ref pboolPropWrite);
        }

        public void GetNMethods(ref Int32 plMethods)
        {
            InternalLanguageExtender.GetNMethods(ref plMethods);
            log(string.Format("number of  methods is {0}.", plMethods));
        }

        /// <summary>
        /// Same bookkeeping as FindProp, but for methods. The broker throws ArgumentNullException
        /// for a null or empty name, only after the wrapped lookup has run.
        /// </summary>
        public void FindMethod(string bstrMethodName, ref Int32 plMethodNum)
        {
            InternalLanguageExtender.FindMethod(bstrMethodName, ref plMethodNum);
            brocker.StoreMethod(plMethodNum, bstrMethodName);
        }

        /// <summary>
        /// Alias 0 becomes the method's primary name in the broker. Unlike StoreMethod, the alias
        /// path accepts empty names.
        /// </summary>
        public void GetMethodName(Int32 lMethodNum, Int32 lMethodAlias, ref string pbstrMethodName)
        {
            InternalLanguageExtender.GetMethodName(lMethodNum, lMethodAlias, ref pbstrMethodName);

            if (lMethodAlias == 0)
            {
                brocker.StoreMethod(lMethodNum, pbstrMethodName);
            }
            else
            {
                brocker.StoreMethodAlias(lMethodNum, pbstrMethodName);
            }
        }

        /// <summary>
        /// Parameter counts, default values and return-value flags are always answered by the
        /// wrapped driver.
        /// </summary>
        public void GetNParams(Int32 lMethodNum, ref Int32 plParams)
        {
            InternalLanguageExtender.GetNParams(lMethodNum, ref plParams);
        }

        public void GetParamDefValue(Int32 lMethodNum, Int32 lParamNum, ref object pvarParamDefValue)
        {
            InternalLanguageExtender.GetParamDefValue(lMethodNum, lParamNum, ref pvarParamDefValue);
        }

        public void HasRetVal(Int32 lMethodNum, ref bool pboolRetValue)
        {
            InternalLanguageExtender.HasRetVal(lMethodNum, ref pboolRetValue);
        }

        /// <summary>
        /// The broker or driver may change paParams through the ref, and the log shows the array as
        /// it comes back.
        /// </summary>
        public void CallAsProc(Int32 lMethodNum, [MarshalAs(UnmanagedType.SafeArray)] ref Array paParams)
        {
            brocker.CallProc(lMethodNum, ref paParams);
            log(string.Format("returning  from {0}, params {1}", brocker.Methods[lMethodNum], reportParams(paParams)));
        }

        public void CallAsFunc(Int32 lMethodNum, ref object pvarRetValue, [MarshalAs(UnmanagedType.SafeArray)] ref Array paParam)
        {
            // The broker takes the parameters before the return value, the reverse of this
            // method's order.
            brocker.CallFunc(lMethodNum, ref paParam, ref pvarRetValue);
            log(string.Format("returning {0} from {1}, params {2}", pvarRetValue, brocker.Methods[lMethodNum], reportParams(paParam)));
        }

        /// <summary>
        /// Joins the elements with commas and drops the trailing one, so {1, "a", null} gives
        /// '1,a,'. An empty array gives an empty string, since Math.Max keeps the Substring length
        /// at zero. An array with a nonzero lower bound or more than one dimension throws in
        /// GetValue, ends in the catch and yields the fixed text.
        /// </summary>
        private string reportParams(Array paParam)
        {
            try
            {
                if (paParam == null)
                    return "NULL";
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < paParam.Length; i++)
                {
                    sb.AppendFormat("{0},", paParam.GetValue(i));
                }
                var list = sb.ToString();
                return list.Substring(0, Math.Max(list.Length - 1, 0));
            }
            catch (Exception ex)
            {
                log(string.Format("Exception {0}: {1}", ex.GetType(), ex.Message));
            }
            return "can't process list";            
        }

        #endregion
        #region IDirectDeviceAccesor 
        /// <summary>
        /// Name-based access into the wrapped driver through the broker, bypassing its
        /// transparent/emulated switch. The names must already be recorded there, or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        public void CallMethod(string methodname, object[] parameters)
        {
            brocker.CallMethod(methodname, ref parameters);
        }

        public object GetProp(string propName)
        {
            return brocker.GetProp(propName);
        }

        public void SetProp(string propName, object value)
        {
            brocker.SetProp(propName, value);
        }
        #endregion
    }
}
