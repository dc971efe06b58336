/*
 * Models the parts of a Windows security descriptor that URL reservations need, as SDDL text:
 * accounts, access control entries, lists of entries and a DACL-only descriptor. Accounts are held
 * as "S-1-…" strings, and advapi32 turns well-known SID types and two-letter SDDL aliases into
 * that form. SecurityDescriptor.Parse cuts the DACL into bracketed ACEs, and
 * AccessControlEntry.Parse splits each one and resolves its account. ToString on each level
 * rebuilds SDDL in the same shape. Rights are always written back as a hex mask, so two-letter
 * right codes read in come out as numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Alnotor.Infrastructure.CertManager.SSLConfig.Security
{
    /// <summary>
    /// Values are passed unchanged to CreateWellKnownSid, so each one must equal the native
    /// WELL_KNOWN_SID_TYPE number.
    /// </summary>
    public enum WELL_KNOWN_SID_TYPE
    {
        WinWorldSid = 1,
        WinLocalSystemSid = 22,
        WinLocalServiceSid = 23,
        WinNetworkServiceSid = 24,
        WinBuiltinAdministratorsSid = 26,
        WinBuiltinUsersSid = 27
    }

    public enum AceType
    {
        ACCESS_ALLOWED_ACE_TYPE = 0,
        ACCESS_DENIED_ACE_TYPE = 1
    }

    /// <summary>
    /// Bit mask: an entry's rights are combined with OR, and ToString writes the combined value as
    /// hex.
    /// </summary>
    [Flags]
    public enum AceRights : uint
    {
        FILE_READ_DATA = 0x00000001,
        FILE_WRITE_DATA = 0x00000002,
        FILE_APPEND_DATA = 0x00000004,
        GENERIC_ALL = 0x10000000,
        GENERIC_EXECUTE = 0x20000000,
        GENERIC_WRITE = 0x40000000,
        GENERIC_READ = 0x80000000
    }

    /// <summary>
    /// An account by its string SID (S-1-5-20). SDDL aliases such as "NS" are turned into SIDs by advapi32.
    /// </summary>
    public class SecurityIdentity
    {
        private SecurityIdentity(string sid)
        {
            SID = sid;
        }

        public string SID { get; private set; }

        public override string ToString()
        {
            return SID;
        }

        public static SecurityIdentity SecurityIdentityFromWellKnownSid(WELL_KNOWN_SID_TYPE type)
        {
            // Largest possible binary SID; CreateWellKnownSid receives this capacity through size
            // and may change it.
            int size = SecurityIdentifier.MaxBinaryLength; // SECURITY_MAX_SID_SIZE
            IntPtr sid = Marshal.AllocHGlobal(size);
            try
            {
                if (!NativeMethods.CreateWellKnownSid(type, IntPtr.Zero, sid, ref size))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The SID is turned into a string before the finally block frees its buffer.
                return new SecurityIdentity(SidToString(sid));
            }
            finally
            {
                Marshal.FreeHGlobal(sid);
            }
        }

        /// <summary>From an SDDL SID: either "S-1-…" or a two-letter alias.</summary>
        public static SecurityIdentity SecurityIdentityFromString(string sddlSid)
        {
            // Text already in "S-" form is kept and only upper-cased, with no validation;
            // "s-1-5-20" becomes "S-1-5-20".
            if (sddlSid.StartsWith("S-", StringComparison.OrdinalIgnoreCase))
                return new SecurityIdentity(sddlSid.ToUpperInvariant());
            IntPtr sid;
            // Anything else, such as a two-letter alias, is resolved by advapi32; an unknown alias
            // throws Win32Exception.
            if (!NativeMethods.ConvertStringSidToSid(sddlSid, out sid))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                return new SecurityIdentity(SidToString(sid));
            }
            finally
            {
                // ConvertStringSidToSid allocates the binary SID for the caller, so it is released
                // with LocalFree rather than Marshal.FreeHGlobal.
                NativeMethods.LocalFree(sid);
            }
        }

        private static string SidToString(IntPtr sid)
        {
            IntPtr text;
            if (!NativeMethods.ConvertSidToStringSid(sid, out text))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Copies the text into a managed string before the native buffer is released in
                // finally.
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                NativeMethods.LocalFree(text);
            }
        }

        private static class NativeMethods
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool CreateWellKnownSid(WELL_KNOWN_SID_TYPE wellKnownSidType, IntPtr domainSid, IntPtr pSid, ref int cbSid);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool ConvertSidToStringSid(IntPtr pSid, out IntPtr stringSid);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool ConvertStringSidToSid(string stringSid, out IntPtr pSid);

            [DllImport("kernel32.dll")]
            public static extern IntPtr LocalFree(IntPtr hMem);
        }
    }

    /// <summary>One ACE: type, rights mask and account; written and read as SDDL "(A;;0x…;;;S-1-5-20)".</summary>
    public class AccessControlEntry
    {
        /// <summary>
        /// Two-letter SDDL right codes that Parse understands; any other code is skipped.
        /// </summary>
        private static readonly Dictionary<string, AceRights> RightCodes = new Dictionary<string, AceRights>
        {
            { "GA", AceRights.GENERIC_ALL }, { "GX", AceRights.GENERIC_EXECUTE },
            { "GW", AceRights.GENERIC_WRITE }, { "GR", AceRights.GENERIC_READ },
            { "CC", AceRights.FILE_READ_DATA }, { "DC", AceRights.FILE_WRITE_DATA }, { "LC", AceRights.FILE_APPEND_DATA }
        };

        public AccessControlEntry(SecurityIdentity account)
        {
            AccountSID = account;
            // A new entry allows access and starts with no rights; Add ORs rights into it.
            AceType = AceType.ACCESS_ALLOWED_ACE_TYPE;
        }

        public SecurityIdentity AccountSID { get; private set; }

        public AceType AceType { get; set; }

        public AceRights Rights { get; private set; }

        public void Add(AceRights rights)
        {
            Rights |= rights;
        }

        public override string ToString()
        {
            // Writes type, empty flags, rights as eight lowercase hex digits, empty object fields
            // and the SID. GENERIC_READ|GENERIC_EXECUTE for S-1-5-20 gives
            // "(A;;0xa0000000;;;S-1-5-20)". Every type other than denied is written as "A".
            return string.Format("({0};;0x{1:x8};;;{2})", AceType == AceType.ACCESS_DENIED_ACE_TYPE ? "D" : "A", (uint)Rights, AccountSID.SID);
        }

        /// <summary>From SDDL ACE text without the brackets: type;flags;rights;object;inherit-object;sid.</summary>
        public static AccessControlEntry Parse(string ace)
        {
            string[] parts = ace.Split(';');
            // Fewer than six fields throws FormatException; extra fields are ignored.
            if (parts.Length < 6)
                throw new FormatException("Неверная запись ACE: " + ace);
            var entry = new AccessControlEntry(SecurityIdentity.SecurityIdentityFromString(parts[5]));
            // Only "D" is read as deny; every other type letter is read as allow.
            entry.AceType = parts[0] == "D" ? AceType.ACCESS_DENIED_ACE_TYPE : AceType.ACCESS_ALLOWED_ACE_TYPE;
            string rights = parts[2];
            // A hex mask is parsed whole. A non-hex value throws FormatException, and more than
            // eight hex digits throws OverflowException.
            if (rights.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                entry.Add((AceRights)Convert.ToUInt32(rights.Substring(2), 16));
            else
                for (int i = 0; i + 1 < rights.Length; i += 2)
                {
                    AceRights right;
                    // Codes are read in pairs. "GRGX" adds GENERIC_READ at i = 0 and
                    // GENERIC_EXECUTE at i = 2, and the loop stops at i = 4. A trailing odd
                    // character is dropped.
                    if (RightCodes.TryGetValue(rights.Substring(i, 2), out right))
                        entry.Add(right);
                }
            return entry;
        }
    }

    public class AccessControlList : List<AccessControlEntry>
    {
        public override string ToString()
        {
            var text = new StringBuilder();
            // ACEs are appended in list order with no separator, as SDDL writes them.
            foreach (var ace in this)
                text.Append(ace);
            return text.ToString();
        }
    }

    /// <summary>A security descriptor as far as URL ACLs use it: only the DACL, written as SDDL "D:(…)(…)".</summary>
    public class SecurityDescriptor
    {
        public AccessControlList DACL { get; set; }

        public override string ToString()
        {
            // A null DACL is written as "D:" with no entries.
            return "D:" + (DACL == null ? "" : DACL.ToString());
        }

        public static SecurityDescriptor Parse(string sddl)
        {
            var sd = new SecurityDescriptor { DACL = new AccessControlList() };
            // Only the first "D:" is used; without one the result has an empty, non-null DACL.
            int start = sddl.IndexOf("D:", StringComparison.Ordinal);
            if (start < 0)
                return sd;
            int pos = start + 2;
            while (pos < sddl.Length && sddl[pos] != '(')
                pos++; // DACL flags such as P or AI
            // Reads consecutive bracketed ACEs and stops at the first character that is not "(",
            // or at an unclosed bracket. For "D:P(A;;GX;;;NS)(A;;GA;;;BA)" the flag P is skipped
            // and two entries are added.
            while (pos < sddl.Length && sddl[pos] == '(')
            {
                int end = sddl.IndexOf(')', pos);
                if (end < 0)
                    break;
                sd.DACL.Add(AccessControlEntry.Parse(sddl.Substring(pos + 1, end - pos - 1)));
                pos = end + 1;
            }
            return sd;
        }
    }
}
