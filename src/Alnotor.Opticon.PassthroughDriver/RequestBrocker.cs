/*
 * Decides for each request whether a property access or method call goes to the native driver or
 * to an emulation path. In transparent mode, which holds whenever the devices manager reports no
 * MobileSmarts device, every request is forwarded unchanged by number. Otherwise the number is
 * turned into a name through the tables filled by StoreProperty and StoreMethod, and the request
 * is first offered to a ConfigThief. The ConfigThief's result decides whether or how the
 * DeviceEmulator handles the request. CallMethod, GetProp and SetProp look names up and always go
 * to the native driver.
 */
using System;
using System.Collections.Generic;

using Alnotor.Opticon.PassthroughDriver.Interfaces;


namespace Alnotor.Opticon.PassthroughDriver
{
    public class RequestBrocker:IDirectDeviceAsseccor
    {
        DevicesManager devicesManager_;
        /// <summary>
        /// Created on first use with this broker as owner, so the first TransparentMode check
        /// builds it rather than the constructor.
        /// </summary>
        DevicesManager DevicesManager
        {
            get {
                if (devicesManager_ == null)
                {
                    devicesManager_ = new DevicesManager(this);
                }
                return devicesManager_; 
            }
        }

        public  Dictionary<int, string> Props { get { return props; } }
        public Dictionary<int, string> Methods { get { return methods; } }


        /// <summary>
        /// Re-evaluated on every request, so the routing follows gotMobileSmartsDevice.Value as it
        /// is at each call.
        /// </summary>
        public bool TransparentMode
        {
            get
            {
                return !GotMobileSmartsDevice;
            }
            
        }


        public bool GotMobileSmartsDevice {
            get {
                return DevicesManager.gotMobileSmartsDevice.Value;
            }
        }

        /// <summary>
        /// Chains to the private constructor, which creates the ConfigThief and takes the shared
        /// emulator, before storing the native interface.
        /// </summary>
        public RequestBrocker(ILanguageExtender nativeInterface):this()
        {
            nativeDriver = nativeInterface;
        }

        ILanguageExtender nativeDriver;

        /// <summary>
        /// collects properties by number
        /// </summary>
        Dictionary<int, string> props = new Dictionary<int, string>();
        /// <summary>
        /// collects properties by alias
        /// </summary>
        Dictionary<int, string> propaliases = new Dictionary<int, string>();
        /// <summary>
        /// collects property numbers by name
        /// </summary>
        Dictionary<string, int> propIds = new Dictionary<string, int>();
        /// <summary>
        /// collects property numbers by alias
        /// </summary>
        Dictionary<string, int> propaliaseIds = new Dictionary<string, int>();

        /// <summary>
        /// collects methods by number
        /// </summary>
        Dictionary<int, string> methods = new Dictionary<int, string>();
        /// <summary>
        /// collects methods by alias
        /// </summary>
        Dictionary<int, string> methodAliases = new Dictionary<int, string>();
        /// <summary>
        /// collects method numbers by name
        /// </summary>
        Dictionary<string, int> methodIds = new Dictionary<string, int>();
        /// <summary>
        /// collects method numbers by alias
        /// </summary>
        Dictionary<string, int> methodAliasIds = new Dictionary<string, int>();

        private RequestBrocker()
        : base()
        {
            theThief = new ConfigThief();
            emulator = DeviceEmulator.Instance;
        }

        /// <summary>
        /// In emulated mode the emulator is consulted only when PropertyRetrieved returns true. On
        /// false, whatever the thief left in pvarPropVal is returned. A number never stored throws
        /// KeyNotFoundException from props.
        /// </summary>
        public void GetProperty(int lPropNum, ref object pvarPropVal)
        {
            if (TransparentMode)
            {
                Log.Write("transparent mode");
                nativeDriver.GetPropVal(lPropNum, ref pvarPropVal);
                return;
            }
            else
            {
                if (theThief.PropertyRetrieved(props[lPropNum], ref pvarPropVal))
                {
                    
                    emulator.GetProperty(props[lPropNum], ref pvarPropVal);
                }

            }
        }

        /// <summary>
        /// Same pattern: the emulator receives the value, possibly changed by the thief, only when
        /// PropertyWritten returns true.
        /// </summary>
        public void SetProperty(int lPropNum, ref object varPropVal)
        {
            if (TransparentMode)
            {
                nativeDriver.SetPropVal(lPropNum, ref varPropVal);
            }
            else
            {
                if (theThief.PropertyWritten(props[lPropNum], ref varPropVal))
                {
                    emulator.SetProperty(props[lPropNum], ref varPropVal);
                }
            }
        }

        /// <summary>
        /// Unlike the other emulated paths, a procedure always reaches the emulator after the thief
        /// has seen, and possibly changed, its parameters.
        /// </summary>
        public void CallProc(int methodId, ref Array parameters)
        {
            if (TransparentMode)
            {
                nativeDriver.CallAsProc(methodId, ref parameters);
            }
            else
            {
                theThief.ProcedureCalled(methods[methodId], ref parameters);
                emulator.CallProc(methods[methodId], ref parameters);
            }
        }

        private ConfigThief theThief;
        private DeviceEmulator emulator;
        

        /// <summary>
        /// The thief's result picks the emulator's last argument. True passes 0; false passes 1
        /// and, if the thief set a message, also stores that message in ResultDescriptionProperty.
        /// For example, false with message "x" gives CallFunc(name, params, ret, 1) followed by
        /// SetProperty(ResultDescriptionProperty, "x").
        /// </summary>
        public void CallFunc(int methodId, ref Array parameters, ref object ret)
        {
            string message = null;
            if (TransparentMode)
            {
                nativeDriver.CallAsFunc(methodId, ref ret, ref parameters);
            }
            else
            {
                if (theThief.FunctionCalled(methods[methodId], ref parameters, ref ret, ref message))
                {

                    emulator.CallFunc(methods[methodId], ref parameters, ref ret, 0);
                }
                else
                {
                    emulator.CallFunc(methods[methodId], ref parameters, ref ret,1);
                    if(!string.IsNullOrEmpty(message))
                    {
                        // Copied into an object local because SetProperty takes the value by ref.
                        object description = message;
                        emulator.SetProperty(DeviceEmulator.ResultDescriptionProperty, ref description);
                    }
                }
            }
        }

        /// <summary>
        /// Indexer assignment overwrites existing entries. If one name arrives for numbers 1 then
        /// 2, props holds it under both numbers, while propIds maps it to 2.
        /// </summary>
        public void StoreProperty(int lPropNum, string pbstrPropName)
        {
            props[lPropNum] = pbstrPropName;
            propIds[pbstrPropName] = lPropNum;
        }

        internal void StorePropertyAlias(int lPropNum, string pbstrPropName)
        {
            propaliases[lPropNum] = pbstrPropName;
            propaliaseIds[pbstrPropName] = lPropNum;
        }

        public void StoreMethod(int lMethodNum, string pbstrMethodName)
        {
            if(string.IsNullOrEmpty(pbstrMethodName))
            {
                throw new ArgumentNullException("pbstrMethodName", "method name cannot be null");
            }
            methods[lMethodNum] = pbstrMethodName;
            methodIds[pbstrMethodName] = lMethodNum;
        }

        internal void StoreMethodAlias(int lMethodNum, string pbstrMethodName)
        {
            methodAliases[lMethodNum] = pbstrMethodName;
            methodAliasIds[pbstrMethodName] = lMethodNum;
        }

        #region  for use by ConfigThief

        /// <summary>
        /// Copies the object[] into a fresh Array for the native CallAsFunc, then copies each
        /// element back so values changed by the driver reach the caller. The driver's return value
        /// is discarded.
        /// </summary>
        public void CallMethod(string methodName, ref object[] parameters)
        {
            Array arguments = Array.CreateInstance(typeof(object), parameters.Length );
            Array.Copy(parameters, arguments, parameters.Length);
            object result = null;
            nativeDriver.CallAsFunc(methodIds[methodName], ref result, ref arguments);

            for (int i = 0; i < arguments.Length; i++)
            {
                parameters[i] = arguments.GetValue(i);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name never recorded by StoreProperty.
        /// </summary>
        public object GetProp(string propName)
        {
            object val = null;

            nativeDriver.GetPropVal(propIds[propName], ref val);

            return val;
        }

        public void SetProp(string propName, object value)
        {
            nativeDriver.SetPropVal(propIds[propName], ref value);
        }
        #endregion
    }
}
