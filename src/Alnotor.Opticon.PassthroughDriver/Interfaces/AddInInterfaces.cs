using System;
using System.Runtime.InteropServices;

namespace Alnotor.Opticon.PassthroughDriver.Interfaces
{
    /// <summary>Native add-in interface of the host platform: initialisation, end and add-in information.</summary>
    [ComImport]
    [Guid("AB634001-F13D-11d0-A459-004095E1DAEA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitDone
    {
        void Init([MarshalAs(UnmanagedType.IDispatch)] object pConnection);

        void Done();

        void GetInfo([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] pInfo);
    }

    /// <summary>Native add-in interface of the host platform: the add-in's properties and methods by number and name.</summary>
    [ComImport]
    [Guid("AB634003-F13D-11d0-A459-004095E1DAEA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILanguageExtender
    {
        void RegisterExtensionAs([MarshalAs(UnmanagedType.BStr)] ref string bstrExtensionName);

        void GetNProps(ref int plProps);

        void FindProp([MarshalAs(UnmanagedType.BStr)] string bstrPropName, ref int plPropNum);

        void GetPropName(int lPropNum, int lPropAlias, [MarshalAs(UnmanagedType.BStr)] ref string pbstrPropName);

        void GetPropVal(int lPropNum, ref object pvarPropVal);

        void SetPropVal(int lPropNum, ref object varPropVal);

        void IsPropReadable(int lPropNum, ref bool pboolPropRead);

        void IsPropWritable(int lPropNum, ref bool pboolPropWrite);

        void GetNMethods(ref int plMethods);

        void FindMethod([MarshalAs(UnmanagedType.BStr)] string bstrMethodName, ref int plMethodNum);

        void GetMethodName(int lMethodNum, int lMethodAlias, [MarshalAs(UnmanagedType.BStr)] ref string pbstrMethodName);

        void GetNParams(int lMethodNum, ref int plParams);

        void GetParamDefValue(int lMethodNum, int lParamNum, ref object pvarParamDefValue);

        void HasRetVal(int lMethodNum, ref bool pboolRetValue);

        void CallAsProc(int lMethodNum, [MarshalAs(UnmanagedType.SafeArray)] ref Array paParams);

        void CallAsFunc(int lMethodNum, ref object pvarRetValue, [MarshalAs(UnmanagedType.SafeArray)] ref Array paParams);
    }

    /// <summary>IDispatch of the wrapped native object, called through its vtable.</summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDispatch
    {
        void GetTypeInfoCount(out int pctinfo);

        void GetTypeInfo(uint iTInfo, int lcid, out System.Runtime.InteropServices.ComTypes.ITypeInfo ppTInfo);

        void GetIDsOfNames(ref Guid riid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)] string[] rgszNames,
            int cNames, int lcid, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] rgDispId);

        void Invoke(int dispIdMember, ref Guid riid, uint lcid, ushort wFlags, ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams,
            out object pVarResult, ref System.Runtime.InteropServices.ComTypes.EXCEPINFO pExcepInfo, IntPtr[] puArgErr);
    }

    /// <summary>The proxy's own members for COM callers: its state, its log and direct calls to the native driver by name.</summary>
    [Guid("7C0E3B52-8D4A-4F1E-9B61-2A5D0C93E4F7")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IProxyObject
    {
        string InnerGuid { get; set; }

        string ProxyState();

        string GetLog();

        void CallMethod(string methodname, object[] parameters);

        object GetProp(string propName);

        void SetProp(string propName, object value);
    }

    /// <summary>Event source of the proxy (the host subscribes; no events are raised).</summary>
    [Guid("E5A1C6D8-3B27-4F09-8C4E-6D1F2A7B9E30")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMyEvents
    {
    }

    /// <summary>Calls to the native driver by property or method name.</summary>
    public interface IDirectDeviceAsseccor
    {
        void CallMethod(string methodName, ref object[] parameters);

        object GetProp(string propName);

        void SetProp(string propName, object value);
    }
}
