using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using GARTARO.CameraSdk.CInterface;
using static GARTARO.CameraSdk.CCameraSdk;
using GARTARO.CameraSdk.CameraExtensions;

namespace GARTARO.CameraSdk
{
    #region enums
    /// <summary>
    /// Codes to identify the cause of an execution error.
    /// </summary>
    public enum ErrorCode : int
    {
        /// <summary>
        /// kSuccess shares the value 0 with kNoError. Because of this, ToString and switch labels
        /// cannot tell the two apart.
        /// </summary>
        kNoError = 0, //!< No error
        kSuccess = 0, //!< Literal for readability
        kError = -1,    //!< Generic Error

        /// <summary>
        /// Returned when the buffer the caller supplied for an output cannot hold the result.
        /// </summary>
        kErrorReturnParameterTooSmall = -2,

        kErrorSdkNotOpen = -3, //!< SDK is not open yet
        kErrorSdkNoFactory = -4, //!< Meant for internal use! Technical SDK error
        kErrorSdkFactoryError = -5, //!< Meant for internal use! Technical SDK error
        kErrorSdkNotYetImplemented = -6, //!< SDK function stub not yet implemented
        kErrorSdkMissingBindingParameter = -7, //!< Meant for internal use! Technical SDK error
        kErrorSdkBindingMethodFailed = -8, //!< Meant for internal use! Technical SDK error
        kErrorSdkDataAlignmentFailure = -9, //!< Meant for internal use! Technical SDK error

        kErrorCameraNotOpen = -10,
        kErrorCameraNotFound = -11,
        kErrorCameraCouldNotConnect = -12,
        kErrorNoPropertyListFound = -13, //!< Meant for internal use! Technical SDK error
        kErrorCameraInvalidIpAddress = -15,

        kErrorPropertyNotFound = -20,     //!< Meant for internal use! Technical SDK error
        kErrorPropertyTypeInvalid = -21,  //!< Meant for internal use! Technical SDK error
        kErrorPropertyTypeNotFound = -22, //!< Meant for internal use! Technical SDK error
        kErrorPropertyWrongType = -23,    //!< Meant for internal use! Technical SDK error
        kErrorPropertyGetFailed = -24,    //!< Meant for internal use! Technical SDK error
        kErrorPropertySetFailed = -25,    //!< Meant for internal use! Technical SDK error
        kErrorPropertyDescriptorNotFound = -26, //!< Meant for internal use! Technical SDK error
        kErrorPropertyUnknownType = -27,        //!< Meant for internal use! Technical SDK error
        kErrorPropertyDescriptionNotFound = -28, //!< Meant for internal use! Technical SDK error
        kErrorPropertyNameNotFound = -29,       //!< Meant for internal use! Technical SDK error
        kErrorPropertyGroupNotFound = -30,       //!< Meant for internal use! Technical SDK error
        kErrorPropertyEnabledNotFound = -31,       //!< Meant for internal use! Technical SDK error
        kErrorPropertyUserLevelNotFound = -32,       //!< Meant for internal use! Technical SDK error
        kErrorPropertyDisplayIndexNotFound = -33,    //!< Meant for internal use! Technical SDK error
        kErrorPropertyGetDefaultFailed = -34,     //!< Meant for internal use! Technical SDK error
        kErrorPropertyGetRangeFailed = -35,       //!< Meant for internal use! Technical SDK error
        kErrorPropertyGetValueListFailed = -36,       //!< Meant for internal use! Technical SDK error
        kErrorPropertyGetReadOnlyFailed = -37,       //!< Meant for internal use! Technical SDK error
        

        kErrorNotificationAlreadyExists = -40,      //!< Meant for internal use! Technical SDK error
        kErrorNotificationTimeOut = -41,            //!< Meant for internal use! Technical SDK error
        kErrorNotificationInternalError = -42,      //!< Meant for internal use! Technical SDK error
        kErrorNotificationDoesNotExist = -43,       //!< Meant for internal use! Technical SDK error
        kErrorNotificationNotRegistered = -44,       //!< Meant for internal use! Technical SDK error
        kErrorNotificationListenerNotRegistered = -45,       //!< Meant for internal use! Technical SDK error

        kErrorCameraTriggerFailed = -50, //!< Meant for internal use! Technical SDK error

        kErrorImageReceiverTimeout = -60,     //!< Meant for internal use! Technical SDK error
        kErrorImageReceiverInternalError = -61,   //!< Meant for internal use! Technical SDK error
        kErrorImageReceiverAborted = -62,   //!< Meant for internal use! Technical SDK error

        kErrorLiveViewFailedToGetImage = -70,   //!< Meant for internal use! Technical SDK error
        kErrorMissingPreAllocatedMemoryBuffer = -80,   //!< In this particular case a pre-allocated memory buffer is meant.
        kErrorCameraConnectionLimitReached = -90,
        kErrorCameraConnectionAuthenicationFailure = -91
    }



    /// <summary>
    /// These values are received from native code as plain ints, so the numbers must not change.
    /// </summary>
    public enum TetherConnection : int
    {
        Undefined = 0, //!< Undefined connection type
        USB = 1, //!< Connected via an USB 1 cable
        USB2 = 2, //!< Connected via an USB 2 cable
        USB3 = 3, //!< Connected via an USB 3 cable
        TCPIP = 4 //!< Connected over TCP/IP (LAN/WLAN)
    }

    /// <summary>
    /// Levels are spaced out (5, 10, 20) and should be compared numerically rather than for
    /// equality.
    /// </summary>
    public enum PropertyUserLevel : int
    {
        kPropertyUserLevelUndefined = 0x00,
        kPropertyUserLevelBasic = 0x05,
        kPropertyUserLevelAdvanced = 0x0A,
        kPropertyUserLevelDeveloper = 0x14
    }

    /// <summary>
    /// Values 10, 14, 15 and 17 are not used. The numbers match native type codes, so new members
    /// must not reuse existing ones.
    /// </summary>
    public enum PropertyType : int
    {
        Undefined = 0, //!< No property type defined
        Bool = 1, //!< CsC_PropertyValue contains a boolean value
        Int32 = 2, //!< CsC_PropertyValue contains a 4 byte integer
        UInt32 = 3, //!< CsC_PropertyValue contains a 4 byte unsigned integer
        Int64 = 4, //!< CsC_PropertyValue contains a 8 byte integer
        UInt64 = 5, //!< CsC_PropertyValue contains a 8 byte unsigned integer
        Float64 = 6, //!< CsC_PropertyValue contains a 8 byte floating point value
        String = 7, //!< CsC_PropertyValue contains a 256-character unicode string
        Enum = 8, //!< CsC_PropertyValue contains a 4 byte enum value
        Point = 9, //!< CsC_PropertyValue contains two 8 byte floating points values (x,y)
        Area = 11, //!< CsC_PropertyValue contains an int32 width and an int32 height
        AreaFloat = 12, //!< CsC_PropertyValue contains a float64 width and a float64 height
        Rect = 13, //!< CsC_PropertyValue contains an int32 left, top, right and bottom coordinates
        ColorRGBFloat= 16, //!< CsC_PropertyValue contains three 8 byte floating point values (red,green,blue)
        ColorARGBFloat= 18, //!< CsC_PropertyValue contains four 8 byte floating point values (alpha,red,green,blue)
        Range = 19, //!< CsC_PropertyValue contains an int32 begin and an int32 end
        RangeFloat = 20, //!< CsC_PropertyValue contains a float64 begin and a float64 end
        Time = 21 //!< CsC_PropertyValue contains an int64 for the milliseconds that have epsed since 01.01.1970 00:00:00 UTC
    }

    public enum NotificationType : int
    {
        Undefined = 0,
        Property = 1,
        CameraEvent = 2,
        SdkEvent = 3,
        SpecificationChange = 4
    }

    /// <summary>
    /// Undefined is the all-ones uint sentinel. StringMaxLength is 255, which leaves one slot for
    /// the terminator in a 256-character string.
    /// </summary>
    public enum PropertyConstants : uint
    {
        Undefined = 0xffffffff,
        StringMaxLength = 255
    }

    public enum CameraEventId : int
    {
        Undefined = 0x0,
        ImageTransferBegin = 0x1, // a camera transfer started. 
        ImageTransferProgress = 0x2, // incomplete camera transfer. 
        ImageReady = 0x3, // a camera transfer completed and is ready for processing
        Disconnected = 0x4, // the camera is no longer connected and needs reinitialization. 
        LiveViewStarted = 0x5, // a live view session has been started. 
        LiveViewStopped = 0x6, //a live view session has been stopped. 
        NewLiveViewImage = 0x7, //new live view image available. 
        PropertyAdded = 0x8, // a property/property event has been added
        PropertyRemoved = 0x9 // a property/property event has been removed
    }

    public enum SdkEventId : int
    {
        Undefined = 0x0,           
        CameraFound = 0x1, //a new camera has been found

        // Issued when a camera got removed from the list of visible/recognized cameras.
        // For example, when a camera connection times out in a network the camera will be removed again.
        // You cannot be expect that the camera actually disappeared physically, nor do you hold a direct
        // reference to the camera object anymore.
        CameraRemoved = 0x2,

        // These events are issued when the camera state changes and you need to check for camera properties
        // and possible options again. For example as result of a successful method call.
        // To be precise: These events are sent *before* the changed is made! They indicate the State the
        // SDK is *about* to enter.
        CameraOpened = 0x3,
               
        // Generally, you would use the PropertyEvent in your user interface to determine the state transition
        // of your camera and adjust your interface properties accordingly. However, there are some special cases,
        // when a complete closing of the device is registered with the SDK
        CameraClosed = 0x4        
    }

    public enum LiveViewBitmapFormat : int
    {
        UNDEFINED = 0,
        RGB24 = 1, // Each byte contains one color component, three bytes per pixel. Red,Green,Blue interleaved. Red first.
        ARGB32 = 2, // Each byte contains one color component, four bytes per pixel. Alpha,Red,Green,Blue interleaved. Alpha first.
        GRAY8 = 3 // One byte per pixel.
    }

    #endregion
}

namespace GARTARO.CameraSdk.CameraExtensions
{
    public static class CameraExtensions
    {
        /// <summary>
        /// A forward-only sequence of image chunks, each fetched by calling the supplied callback
        /// with a fixed timeout and chunk size.
        /// </summary>
        public class ImageDataEnumerator : IEnumerator<ImageDataChunk>
        {
            public delegate ImageDataChunk GetNextChunk(uint timeout, uint chunkSize);

            internal ImageDataEnumerator(uint timeoutMs, uint chunkSize, GetNextChunk nextChunkFunc)
            {
                NextChunkCallback = nextChunkFunc;
                TimeoutMs = timeoutMs;
                ChunkSize = chunkSize;
            }
            /// <summary>
            /// Never assigned, so it is always null.
            /// </summary>
            private Camera Owner { get; }
            private uint TimeoutMs { get; }
            private uint ChunkSize { get; }
            private ImageDataChunk _current { get; set; }
            private GetNextChunk NextChunkCallback { get; }
            private bool _ended = false;

            /// <summary>
            /// Before the first MoveNext this returns null, because _current is a reference to an
            /// unset chunk.
            /// </summary>
            public object Current => _current;
            ImageDataChunk IEnumerator<ImageDataChunk>.Current => _current;

            public void Dispose()
            {
            }

            /// <summary>
            /// A chunk with RemainingBytes == 0 is still yielded, and MoveNext returns false only
            /// on the following call. For example, three chunks with remaining counts of 2000, 1000
            /// and 0 produce three iterations.
            /// </summary>
            public bool MoveNext()
            {
                if (_ended) return false;

                // Exceptions from the callback, such as a timeout, propagate out of MoveNext and
                // leave the enumerator unchanged.
                _current = NextChunkCallback(TimeoutMs, ChunkSize);
                _ended = _current.RemainingBytes == 0;

                return true;
            }

            /// <summary>
            /// The chunks come from a one-way stream and cannot be fetched a second time.
            /// </summary>
            public void Reset()
            {
                throw new IndexOutOfRangeException("An ImageData enumerator cannot not be reset!");
            }


           
        }

        /// <summary>
        /// Each GetEnumerator call creates a new enumerator over the same callback. Enumerating
        /// twice therefore consumes further chunks rather than replaying the earlier ones.
        /// </summary>
        public class ImageDataEnumerable : IEnumerable<ImageDataChunk>
        {
            public ImageDataEnumerator.GetNextChunk NextChunkCallback { get; set; }
            public uint TimeoutMs { get; set; }
            public uint ChunkSize { get; set; }

            public IEnumerator<ImageDataChunk> GetEnumerator()
            {
                return new ImageDataEnumerator(TimeoutMs, ChunkSize, NextChunkCallback);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new ImageDataEnumerator(TimeoutMs, ChunkSize, NextChunkCallback);
            }
        }
    }
}

namespace GARTARO.CameraSdk.CInterface
{
    /// <summary>
    /// Wrapper class for C functions.
    /// </summary>
    internal static class CFunctions
    {
        internal const string _BINDINGS_DLL_NAME = "CameraSdkCBindingsForCs";

        /// <summary>
        /// Native booleans cross the boundary as single bytes: 0 is false and 1 is true.
        /// </summary>
        public const byte kFalse = 0x0;
        public const byte kTrue = 0x1;

        #region SDK functions
        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern int CsC_Ping(
            int val);

        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern int CsC_OpenSdk();

        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern int CsC_CloseSdk();

        /// <summary>
        /// Returns kTrue or kFalse as a byte rather than a bool, so nonzero should be treated as
        /// open.
        /// </summary>
        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern byte CsC_IsSdkOpen();

        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern void CsC_SetMessageLevel(
            int level);

        /// <summary>
        /// The printer is a raw function pointer. The delegate behind it has to stay referenced for
        /// as long as native code may call it.
        /// </summary>
        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern void CsC_SetMessagePrinter(
            IntPtr printer);

        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern void CsC_GetLatestErrorMessage(
            CsC_String errorMessage);

        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern int CsC_GetSdkVersion([Out] CsC_Version version);

        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern void CsC_GetSdkBuildDate(CsC_String dateString);

        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern void CsC_GetSdkBuildHash(CsC_String hashString);
        [DllImport(_BINDINGS_DLL_NAME)]
        public static extern void CsC_GetSdkBuildCompiler(CsC_String compilerString);

        #endregion
    }
}
