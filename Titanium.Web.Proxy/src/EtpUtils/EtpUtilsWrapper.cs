/*
 * Loads a native library and uses it to encrypt and decrypt token strings; until that library is
 * loaded, both wrappers return their input unchanged. Init must run first: it loads the library by
 * name, records success in a static flag, and logs the Win32 error text on failure. Each wrapper
 * passes the string to native code as ANSI, copies the native result into a managed string, then
 * returns the pointer to the library's DeleteString so the library frees its own memory.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using LoggerLib;

namespace EtpUtils
{
    public class EtpUtilsWrapper
    {
        private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        private const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

        // dll interface
        private const string DllName = "etpUtilsDLL.dll";
        /// <summary>
        /// Shared by every call and false until Init succeeds; while false, both wrappers pass data
        /// through untouched.
        /// </summary>
        private static bool isInitialized;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern UInt32 GetLastError();

        [DllImport("kernel32.dll")]
        static extern int FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr Arguments);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr EncryptToken(string data);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr DecryptToken(string data);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern void DeleteString(IntPtr str);

        /// <summary>
        /// Fills a 512-character buffer with the system's message text for a Win32 code, ignoring
        /// inserts, and trims it because system messages end with a line break; if lookup fails the
        /// buffer stays empty and an empty string is returned.
        /// </summary>
        static string GetErrorMessage(uint errorCode)
        {
            var sb = new StringBuilder(512);
            FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, errorCode, 0, sb, sb.Capacity, IntPtr.Zero);
            return sb.ToString().Trim();
        }

        public static bool Init()
        {
            try
            {
                Logger.LOG("EtpUtilsWrapper: Current Working Directory: " + Directory.GetCurrentDirectory(), Logger.LogLevel.DEBUG);
                var lib = LoadLibrary(DllName);
                isInitialized = lib != IntPtr.Zero;
                if (!isInitialized)
                {
                    // LoadLibrary is declared with SetLastError, so the marshaller saved its error
                    // right after the call.
                    var errorCode = (uint)Marshal.GetLastWin32Error();
                    var errorMessage = String.Format("Error Code: {0} - {1}", errorCode, GetErrorMessage(errorCode));
                    Logger.LOG("EtpUtilsWrapper: LoadLibrary failed: " + errorMessage, Logger.LogLevel.WARN);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than thrown, so Init returns whatever the flag
                // holds, which is false unless an earlier call set it.
                Logger.LOG(ex.Message, Logger.LogLevel.WARN);
            }

            return isInitialized;
        }

        public static string EncryptTokenWrapper(string data)
        {
            if(!isInitialized)
            {
                return data;
            }

            IntPtr encryptedIntPtr = EncryptToken(data);
            // The copy must be taken before DeleteString frees the native buffer; PtrToStringAnsi
            // gives null for a null pointer.
            string encryptedStr = Marshal.PtrToStringAnsi(encryptedIntPtr);
            DeleteString(encryptedIntPtr);
            return encryptedStr;
        }

        public static string DecryptTokenWrapper(string data)
        {
            if (!isInitialized)
            {
                return data;
            }

            IntPtr decryptedIntPtr = DecryptToken(data);
            string decryptedStr = Marshal.PtrToStringAnsi(decryptedIntPtr);
            DeleteString(decryptedIntPtr);
            return decryptedStr;
        }
    }
}
