using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PcapUtils
{
    /// <summary>
    /// C# wrapper for pcap_utils_dll
    /// </summary>
    public class PcapDump
    {
        // dll interface
        private const string DllName = "pcap_utils_dll";

        /// <summary>
        /// Log setup for the native side; sizeInBytes and level are passed through unchanged, with
        /// no range checks here.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pcapUtilsInitLog(string filePath, uint sizeInBytes, uint level);

        /// <summary>
        /// The return value is marshalled as a 4-byte Win32 BOOL, so any non-zero native value
        /// reads as true.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool isCaptureEnabled();

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool pcapUtilsInit();

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pcapUtilsFree();

        /// <summary>
        /// The returned IntPtr is an opaque native handle. It must later be passed to
        /// pcapRedirectDumpFree exactly once and never used after that.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr pcapRedirectDumpCreate(string pcapPathName);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pcapRedirectDumpFree(IntPtr handle);

        /// <summary>
        /// The private overload takes the family as a plain int. The public overload of the same
        /// name converts the managed AddressFamily first, and overload resolution on the af type
        /// picks between the two.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        // dll - c#:string, integer are converted into ANSI, BOOL
        private static extern bool pcapRedirectDumpByStr(IntPtr handle, int af, uint ipproto, string origSrcIp, int origSrcPort, string origDestIp, int origDestPort, string srcIp, int srcPort, string destIp, int destPort);

        private static int GetNativeAddressFamily(AddressFamily af)
        {
            // This is a straight numeric cast of the managed enum value, so the native side must
            // use the same numbering. For example, InterNetwork is 2 and InterNetworkV6 is 23, the
            // Windows socket values.
            return (int)af;
        }

        /// <summary>
        /// C# Wrapper
        /// Ignore lint - bool instead of BOOL
        /// </summary>
        /// <param name="handle">Dump file handle</param>
        /// <param name="af">Socket Address Family</param>
        /// <param name="ipproto">Socket IP Protocol</param>
        /// <param name="origSrcIp">Original source IP address in presentation format</param>
        /// <param name="origSrcPort">Original source port</param>
        /// <param name="origDestIp">Original destination IP address in presentation format</param>
        /// <param name="origDestPort">Original destination port</param>
        /// <param name="srcIp">source IP address in presentation format</param>
        /// <param name="srcPort">source port</param>
        /// <param name="destIp">destination IP address in presentation format</param>
        /// <param name="destPort">destination port</param>
        public static bool pcapRedirectDumpByStr(IntPtr handle, AddressFamily af, uint ipproto, string origSrcIp, int origSrcPort, string origDestIp, int origDestPort, string srcIp, int srcPort, string destIp, int destPort)
        {
            // The conversion happens before the native call because the extern signature expects
            // an int family.
            return pcapRedirectDumpByStr(handle, GetNativeAddressFamily(af), ipproto, origSrcIp, origSrcPort, origDestIp, origDestPort, srcIp, srcPort, destIp, destPort);
        }
    }
}
