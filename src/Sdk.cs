using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using GARTARO.CameraSdk.CInterface;


namespace GARTARO.CameraSdk
{
    /// <summary>
    /// Process-wide singleton around the native library, reached only through Get. Disposing it
    /// closes the native library and detaches the native message printer.
    /// </summary>
    public sealed class Sdk : IDisposable
    {
        /// <summary>
        /// Levels for the C# logging
        /// healper func
        /// </summary>
        public enum LogMessageLevel
        {
            /// <summary>
            /// an error occoured
            /// </summary>
            ERROR = 0,

            /// <summary>
            /// kind of info, but
            /// looks like a warning
            /// </summary>
            WARNING = 1,

            /// <summary>
            /// info level
            /// </summary>
            INFO = 2,

            /// <summary>
            /// very verbose info
            /// </summary>
            VERBOSE = 3
        }

        /// <summary>
        /// This is the type of the log message
        /// handler delegate function in C#.
        /// 
        /// level: The log level of the current message
        /// message: The message to log
        /// </summary>
        public delegate void LogHandlerFunction(LogMessageLevel level, string message);


        // internal C --> C# message levels
        private enum CMessageLevel {
            /// <summary>
            /// The order must match the native level numbers, because InternCMessagePrinter casts
            /// the raw int straight to this enum.
            /// </summary>
            OFF,                            // 0  :  MPFFW_OFF
            ERROR,                    // 1  :  MPFFW_ERROR
            WARNING,                  // 2  :  MPFFW_WARNING
            INFO_HIGHLIGHT,           // 3  :  MPFFW_INFO_HIGHLIGHT
            INFO,                     // 4  :  MPFFW_INFO
            VERBOSE,                  // 5  :  MPFFW_VERBOSE
            DEBUG,                    // 6  :  MPFFW_DEBUG
            MAX                                  // 7 :  MPFFW_MAX
        }


        // C delegate for prining internal SDK messages
        private delegate void C_PrinterDelegate(int level, string message);
        private LogHandlerFunction mPrinter;
        /// <summary>
        /// The delegate is held in a field so it stays reachable while native code holds its
        /// function pointer. A collected delegate would leave native code calling into freed
        /// memory.
        /// </summary>
        private C_PrinterDelegate mCPrinter;
        private IntPtr mCPrinterFuncPtr;
        private static Sdk gInstance;


        /// <summary>
        /// Static lock object that guards the lazy creation in Get.
        /// </summary>
        private static object mutex = new object();

        public static Sdk Get
        {
            get
            {
                lock (mutex)
                {
                    // The check and creation happen under the lock, so concurrent first calls all
                    // receive the same instance.
                    if (gInstance == null)
                    {
                        gInstance = new Sdk();
                    }
                }

                return gInstance;
            }
        }


        private Sdk()
        {
        }


        /// <summary>
        /// Runs only when Dispose was never called, and closes the native library from the
        /// finalizer thread.
        /// </summary>
        ~Sdk()
        {
            Dispose(false);
        }


        private static void ThrowOnNonSuccess(int errorCode)
        {
            if (errorCode != 0)
            {
                throw new SdkException((ErrorCode)errorCode);
            }
        }


        private void CheckVersion()
        {
            // Check the version from the Sdk, should match
            // our version (of the C# bindings internal)
            //
            var sdkVersion = new CsC_Version();
            // The native side fills sdkVersion and a nonzero result throws before the fields are
            // compared.
            SdkException.ThrowOnNonSuccess(CFunctions.CsC_GetSdkVersion(sdkVersion));

            // A default-constructed CsC_Version holds the bindings' own magicEnd. If the value
            // filled in natively differs, the struct layouts disagree and opening is refused.
            var ourVersion = new CsC_Version();
            if (sdkVersion.magicEnd != ourVersion.magicEnd)
            {
                throw new SdkException(ErrorCode.kErrorSdkDataAlignmentFailure);
            }
        }


        /// <summary>
        /// prepare for communication: the caller must ensure that the CSDK binding is in the same folder as
        /// ther calling process. This process is also equivalent to making the CSDK-API usable by the calling
        /// process
        /// </summary>
        public void EnsureOpen()
        {
            // on Windows, checks whether the interop-bindings library is present in the current working directory
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The relative name resolves against the current working directory, not the
                // executable's folder. A missing file throws before any native call is made.
                if (File.Exists("CameraSdkCBindingsForCs.dll") == false)
                    throw new DllNotFoundException("C Bindings DLL (CameraSdkCBindingsForCs.dll) not found at: " + Directory.GetCurrentDirectory());
            }

            // The compatibility check runs before opening, so a mismatched binding is never
            // opened.
            CheckVersion();

            // The library is opened only when the native side reports it closed, so repeated calls
            // don't reopen it.
            if (CFunctions.CsC_IsSdkOpen() == CFunctions.kFalse)
            {
                SdkException.ThrowOnNonSuccess(CFunctions.CsC_OpenSdk());
            }
        }


        /// <summary>
        /// stop communication (close the CSDK): the caller makes sure that back-to-back
        /// open-close calls are coordinated
        /// </summary>
        public void EnsureClosed()
        {
            // The finally block detaches the native printer even when closing throws. The managed
            // handler fields keep their values.
            try
            {
                // Closing happens only when the native side reports exactly kTrue (open).
                if (CFunctions.CsC_IsSdkOpen() == CFunctions.kTrue)
                {
                    SdkException.ThrowOnNonSuccess(CFunctions.CsC_CloseSdk());
                }
            }
            finally
            {
                CFunctions.CsC_SetMessagePrinter(IntPtr.Zero);
            }
        }


        /// <summary>
        /// setting this printer will set all SDK messages / log entries going to go to him
        /// </summary>
        /// <param name="printer">LogHandlerFunction: a function to receive the SDK messages</param>
        public void SetLoggingHandler(LogHandlerFunction printer)
        {
            mPrinter = printer;
            // A new delegate is made on every call. The fields are assigned before the pointer is
            // handed over, so the callback finds mPrinter set.
            mCPrinter = new C_PrinterDelegate(InternCMessagePrinter);
            mCPrinterFuncPtr = Marshal.GetFunctionPointerForDelegate(mCPrinter);
            CFunctions.CsC_SetMessagePrinter(mCPrinterFuncPtr);
        }


        /// <summary>
        /// clear (remove) the SDK log/message handler function
        /// </summary>
        public void ClearLoggingHandler()
        {
            // The native printer is detached first and the delegate dropped afterwards, so native
            // code never holds a pointer to an unreachable delegate.
            CFunctions.CsC_SetMessagePrinter(IntPtr.Zero);
            mCPrinterFuncPtr = IntPtr.Zero;
            mCPrinter = null;
            mPrinter = null;
        }


        // This is the private function called from the C bindings SDK function.
        // It should be as fast as possible, and demux the C SDK's different
        // message/log levels to the C# logger
        private void InternCMessagePrinter(int level, string str)
        {
            // The raw native level is cast unchecked. Anything outside 0..7 lands in the default
            // branch.
            switch ((CMessageLevel)level)
            {
                // output verbose mesasges
                case CMessageLevel.VERBOSE:
                {
                    mPrinter.Invoke(LogMessageLevel.VERBOSE, str);
                    break;
                }

                // output info messages
                case CMessageLevel.INFO_HIGHLIGHT:
                // There is no highlighted managed level, so INFO_HIGHLIGHT is reported as INFO.
                case CMessageLevel.INFO:
                {
                    mPrinter.Invoke(LogMessageLevel.INFO, str);
                    break;
                }

                // output warning message
                case CMessageLevel.WARNING:
                {
                    mPrinter.Invoke(LogMessageLevel.WARNING, str);
                    break;
                }

                // output error message
                case CMessageLevel.ERROR:
                {
                    mPrinter.Invoke(LogMessageLevel.ERROR, str);
                    break;
                }

                // the C SDK has some messages which should never be evaluated/shown:
                case CMessageLevel.OFF:
                // OFF, DEBUG and MAX messages are dropped and never reach the handler.
                case CMessageLevel.DEBUG:
                case CMessageLevel.MAX:
                {
                    break;
                }

                // fallback case
                default:
                {
                    // An unknown level becomes a warning that carries the number. For example,
                    // level 9 gives "C# SDK got unsupported log message level: 9".
                    mPrinter.Invoke(LogMessageLevel.WARNING, string.Format("C# SDK got unsupported log message level: {0}", level));
                    break;
                }
            }
        }



        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The disposing flag is not consulted, so both Dispose and the finalizer close the native
        /// library.
        /// </summary>
        private void Dispose(bool disposing)
        {
            EnsureClosed();
        }



        /// <summary>
        /// Get the SDK version
        /// </summary>
        /// <returns></returns>
        public Version GetVersion()
        {
            var sdkVersion = new CsC_Version();
            // The native result code is not checked here.
            CFunctions.CsC_GetSdkVersion(sdkVersion);
            // Major, minor and build map to System.Version. Revision stays -1, so 2.5.117 becomes
            // Version(2, 5, 117).
            return new Version((int)sdkVersion.major, (int)sdkVersion.minor, (int)sdkVersion.build);
        }


        /// <summary>
        /// Get the latest error message.
        /// If the most recent PTP answer didn't return with an error,
        /// the error message will be an empty string.
        /// </summary>
        /// <returns></returns>
        internal string GetLatestErrorMessage()
        {
            using (GcHandleCleaner gcHandle = new GcHandleCleaner("GetLatestErrorMessage"))
            {
                // The string is read inside the using block, before GcHandleCleaner releases its
                // handles.
                var str = new CsC_String(new StringBuilder(), gcHandle);
                CFunctions.CsC_GetLatestErrorMessage(str);
                return str.Cs_GetString();
            }
        }


        /// <summary>
        /// Get the SDK build date
        /// </summary>
        /// <returns></returns>
        public DateTime GetBuildDate()
        {
            using (GcHandleCleaner gcHandle = new GcHandleCleaner("string sdk build date"))
            {
                var str = new CsC_String(new StringBuilder(), gcHandle);
                CFunctions.CsC_GetSdkBuildDate(str);
                // DateTime.Parse uses the current culture and throws FormatException on text it
                // cannot parse.
                return DateTime.Parse(str.Cs_GetString());
            }
        }


        /// <summary>
        /// Get the SDK (C/C++ bindings) hash
        /// </summary>
        /// <returns></returns>
        public string GetBuildHash()
        {
            using (GcHandleCleaner gcHandle = new GcHandleCleaner("string sdk hash"))
            {
                var str = new CsC_String(new StringBuilder(), gcHandle);
                CFunctions.CsC_GetSdkBuildHash(str);
                return str.Cs_GetString();
            }
        }


        /// <summary>
        /// get the SDK compiler description
        /// </summary>
        /// <returns></returns>
        public string GetBuildCompiler()
        {
            using (GcHandleCleaner gcHandle = new GcHandleCleaner("string sdk compiler"))
            {
                var str = new CsC_String(new StringBuilder(), gcHandle);
                CFunctions.CsC_GetSdkBuildCompiler(str);
                return str.Cs_GetString();
            }
        }

    }
}
