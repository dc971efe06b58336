/*
 * Wraps the http.sys configuration API to list, add and remove URL reservations together with
 * their security descriptors. The constructor initializes the API in configuration mode and
 * Dispose terminates it, so every call on an instance must happen between the two. Listing reads
 * reservations one index at a time, making a sizing call before each read. Setting and deleting
 * copy a single key/param structure into unmanaged memory and free it afterwards. Security
 * descriptors cross the native boundary as SDDL text that SecurityDescriptor produces and parses.
 */
using Alnotor.Infrastructure.CertManager.SSLConfig.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Alnotor.Common.SSL.SSLConfig
{
    /// <summary>
    /// http.sys URL reservations (URL ACLs) through httpapi.dll, as "netsh http … urlacl" does.
    /// </summary>
    public class HttpApi : IDisposable
    {
        /// <summary>
        /// Passed to both HttpInitialize and HttpTerminate, so Dispose ends the same mode the
        /// constructor began.
        /// </summary>
        private const uint HTTP_INITIALIZE_CONFIG = 0x00000002;
        private const int HttpServiceConfigUrlAclInfo = 2;
        /// <summary>
        /// Query type for enumeration: the record at index dwToken is returned, and the first index
        /// past the last record yields ERROR_NO_MORE_ITEMS.
        /// </summary>
        private const int HttpServiceConfigQueryNext = 2;
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Set only after HttpInitialize succeeded; it makes Dispose call HttpTerminate at most
        /// once per instance, even if Dispose is called twice.
        /// </summary>
        private bool _initialized;

        public HttpApi()
        {
            CheckError(HttpInitialize(new HTTPAPI_VERSION(1, 0), HTTP_INITIALIZE_CONFIG, IntPtr.Zero));
            _initialized = true;
        }

        /// <summary>All reservations: URL prefix → its security descriptor.</summary>
        public Dictionary<string, SecurityDescriptor> QueryHttpNamespaceAcls()
        {
            // Keys compare case-insensitively, so if two records differ only in letter case, the
            // one with the higher index overwrites the earlier one.
            var result = new Dictionary<string, SecurityDescriptor>(StringComparer.OrdinalIgnoreCase);
            // The token is the zero-based record index; the loop has no upper bound and ends only
            // on ERROR_NO_MORE_ITEMS or an exception.
            for (uint token = 0; ; token++)
            {
                var query = new HTTP_SERVICE_CONFIG_URLACL_QUERY { QueryDesc = HttpServiceConfigQueryNext, dwToken = token };
                IntPtr input = Marshal.AllocHGlobal(Marshal.SizeOf(query));
                try
                {
                    Marshal.StructureToPtr(query, input, false);
                    int size = 0;
                    // The first call passes no output buffer and only learns the needed size
                    // through size; ERROR_INSUFFICIENT_BUFFER is the expected reply here.
                    int error = HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, input, Marshal.SizeOf(query), IntPtr.Zero, 0, out size, IntPtr.Zero);
                    if (error == ERROR_NO_MORE_ITEMS)
                        break;
                    // Any other result except success is thrown as Win32Exception by CheckError.
                    if (error != ERROR_INSUFFICIENT_BUFFER)
                        CheckError(error);
                    IntPtr output = Marshal.AllocHGlobal(size);
                    try
                    {
                        // The second call fills a buffer of the reported size. The returned
                        // structure holds pointers into that same buffer, so it is read before the
                        // buffer is freed.
                        CheckError(HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, input, Marshal.SizeOf(query), output, size, out size, IntPtr.Zero));
                        var set = (HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(output, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                        // A record without a descriptor string becomes an empty DACL, because
                        // Parse finds no "D:" in an empty string.
                        result[set.KeyDesc.pUrlPrefix] = SecurityDescriptor.Parse(set.ParamDesc.pStringSecurityDescriptor ?? "");
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(output);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(input);
                }
            }
            return result;
        }

        public void SetHttpNamespaceAcl(string url, SecurityDescriptor securityDescriptor)
        {
            // The descriptor is sent as SDDL: one allow ACE for S-1-5-20 with GENERIC_EXECUTE
            // becomes "D:(A;;0x20000000;;;S-1-5-20)".
            var set = new HTTP_SERVICE_CONFIG_URLACL_SET
            {
                KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY { pUrlPrefix = url },
                ParamDesc = new HTTP_SERVICE_CONFIG_URLACL_PARAM { pStringSecurityDescriptor = securityDescriptor.ToString() }
            };
            CallWithSet(set, true);
        }

        /// <summary>Removes the reservation of the URL (the name keeps the spelling its callers use).</summary>
        public void RemoveHttpHamespaceAcl(string url)
        {
            // Deletion needs only the key, so ParamDesc keeps a null string.
            var set = new HTTP_SERVICE_CONFIG_URLACL_SET { KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY { pUrlPrefix = url } };
            CallWithSet(set, false);
        }

        /// <summary>
        /// add chooses between HttpSetServiceConfiguration and HttpDeleteServiceConfiguration; both
        /// receive the same marshaled structure and its size.
        /// </summary>
        private static void CallWithSet(HTTP_SERVICE_CONFIG_URLACL_SET set, bool add)
        {
            int size = Marshal.SizeOf(set);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Copies the strings into unmanaged memory; the native structure then holds
                // pointers to these copies.
                Marshal.StructureToPtr(set, buffer, false);
                CheckError(add
                    ? HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, buffer, size, IntPtr.Zero)
                    : HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, buffer, size, IntPtr.Zero));
            }
            finally
            {
                // Frees the unmanaged string copies made by StructureToPtr. It must run before
                // FreeHGlobal, because it reads those pointers out of the buffer.
                Marshal.DestroyStructure(buffer, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The httpapi functions return their Win32 error code directly, so this code is checked
        /// rather than GetLastWin32Error.
        /// </summary>
        private static void CheckError(int error)
        {
            if (error != NO_ERROR)
                throw new Win32Exception(error);
        }

        public void Dispose()
        {
            if (_initialized)
            {
                HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
                _initialized = false;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;

            public HTTPAPI_VERSION(ushort major, ushort minor)
            {
                HttpApiMajorVersion = major;
                HttpApiMinorVersion = minor;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUrlPrefix;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStringSecurityDescriptor;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }

        /// <summary>
        /// Sequential layout and field order mirror the native structure; reordering QueryDesc,
        /// KeyDesc or dwToken would shift the offsets httpapi.dll reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_QUERY
        {
            public int QueryDesc;
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public uint dwToken;
        }

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern int HttpInitialize(HTTPAPI_VERSION version, uint flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern int HttpTerminate(uint flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern int HttpQueryServiceConfiguration(IntPtr serviceHandle, int configId, IntPtr pInputConfigInfo, int inputConfigInfoLength,
            IntPtr pOutputConfigInfo, int outputConfigInfoLength, out int pReturnLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern int HttpSetServiceConfiguration(IntPtr serviceHandle, int configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern int HttpDeleteServiceConfiguration(IntPtr serviceHandle, int configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);
    }
}
