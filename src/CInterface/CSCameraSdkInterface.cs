using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GARTARO.CameraSdk.CInterface
{
    /// <summary>
    /// P/Invoke declarations for camera discovery, opening, properties, capture, image transfer and
    /// live view. Every entry point returns an int that maps onto ErrorCode, with 0 meaning
    /// success.
    /// </summary>
    internal static class Camera
    {
        /// <summary>
        /// Sequential layout with Pack = 8 must match the native struct exactly. Adding, removing
        /// or reordering a field here breaks every call that passes this element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public class CsC_CameraListElement
        {
            /// <summary>
            /// Holds a TetherConnection value stored as its int.
            /// </summary>
            public int mConnection;
    
            // C description:
            // Name of camera
            // UTF-16-LE
            [MarshalAs(UnmanagedType.LPWStr)]
            public string mName;

            // C description:
            // Serial number of camera
            // cast to UTF16-LE string or empty string if error
            [MarshalAs(UnmanagedType.LPWStr)]
            public string mSerialNum;

            // C description:
            // IP v4 address of camera
            // cast to UTF16-LE string or empty string if error
            [MarshalAs(UnmanagedType.LPWStr)]
            public string mIPv4;

            // C description:
            // Whether the camera is already known to the SDK and thus openable
            public byte mIsOpen;

            // C description:
            // This ensures the same memory layout on the other side of the PInvoke
            public uint mConsistency = 0xAABBCCDD; 
        }  

        // Camera List
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public class CsC_CameraList
        {
            // void (*Clear)();
            public IntPtr Clear;

            // uint8_t (*Add)(CsC_CameraListElement* item);
            public IntPtr Add;

            // uint32_t (*Size)();
            public IntPtr Size;

            // CsC_CameraListElement (*Get)(int i);
            public IntPtr Get;

            // void (*Delete)(void* managedHandle, void ( __stdcall *M)(void*));
            public IntPtr Delete;

            // void* mListHandle;
            public IntPtr mListHandle;

            // This ensures the same memory layout on the other side of the PInvoke
            public uint mConsistency = 0xAABBCCDD;

            /// <summary>
            /// Builds a table of native-callable function pointers over a managed list, so native
            /// code can fill the list during a single call. The delegates and the GCHandle are
            /// handed to the cleaner. A delegate whose only reference is a local can be collected
            /// while native code still holds its function pointer, and a call through it would then
            /// fail.
            /// </summary>
            public CsC_CameraList(IList<CsC_CameraListElement> backingList, GcHandleCleaner cleaner )
            {
                // Allocate a handle for the backing list, set it as the list handle and have it automatically cleaned after the PInvoke has executed
                var backingListHandle = GCHandle.Alloc(backingList);
                // The GCHandle keeps backingList reachable while native code holds only this
                // opaque pointer to it.
                mListHandle = GCHandle.ToIntPtr(backingListHandle);
                // The handle must stay allocated until the P/Invoke has returned. Freeing it
                // earlier leaves mListHandle dangling, and never freeing it keeps the list alive.
                cleaner.CleanEventually(backingListHandle);

                // void (*Clear)();
                ClearFunc clearLambda = () => { backingList.Clear(); };
                // Each delegate below follows the same three steps: create it, take its function
                // pointer, then register it with the cleaner.
                Clear = Marshal.GetFunctionPointerForDelegate(clearLambda);
                cleaner.CleanEventually(clearLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!

                // uint8_t (*Add)(CsC_CameraListElement item);
                AddFunc addLambda = (CsC_CameraListElement item) => { backingList.Add(item); return 1; };
                // Always reports success (1), so any failure surfaces as a managed exception
                // thrown inside the callback rather than as a return code.
                Add = Marshal.GetFunctionPointerForDelegate(addLambda);
                cleaner.CleanEventually(addLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!

                // uint32_t (*Size)();
                SizeFunc sizeLambda = () => { return (uint) backingList.Count; };
                Size = Marshal.GetFunctionPointerForDelegate(sizeLambda);
                cleaner.CleanEventually(sizeLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!

                // CsC_CameraListElement (*Get)(int i);
                GetFunc getLambda = (int i) => { return backingList[i]; };
                Get = Marshal.GetFunctionPointerForDelegate(getLambda);
                cleaner.CleanEventually(getLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!

                // void (*Delete)(void* managedHandle, void( __stdcall* M)(void*));
                DeleteFunc deleteLambda = () => { };
                Delete = Marshal.GetFunctionPointerForDelegate(deleteLambda);
                cleaner.CleanEventually(deleteLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!
            }

            /// <summary>
            /// These delegate signatures must match the C function pointer types in the comments
            /// above, with a byte for uint8_t and a uint for uint32_t.
            /// </summary>
            private delegate byte AddFunc(CsC_CameraListElement item);
            private delegate void ClearFunc();
            private delegate void DeleteFunc();
            private delegate CsC_CameraListElement GetFunc(int index);
            private delegate uint SizeFunc();
        }

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetAvailableCameras(CsC_CameraList cameraList);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_OpenUsbCamera(out int cameraId, string serialNumber, string password);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_OpenIpCamera(out int cameraId, string ipAddress, string password);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_CloseCamera(int cameraId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_IsCameraOpen(int cameraId, out byte isOpen);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetConnectionType(int cameraId, out int connectionType);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetAllPropertyIds(int cameraId, CsC_UIntList propertyList);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetPropertyValue(int cameraId, uint propertyId, [In, Out] CsC_PropertyValue propertyValue, CsC_StringFactory stringFactory);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_SetPropertyValue(int cameraId, uint propertyId, [In] CsC_PropertyValue propertyValue);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetPropertySpec(int cameraId, uint propertyId, [In,Out] CsC_PropertySpecification propertySpec, CsC_StringFactory stringFactory);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_TriggerCapture(int cameraId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_EnableImageReceiving(int cameraId, byte enable);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_SetHostStorageCapacity(int cameraId, uint capacityMB);

        /// <summary>
        /// On success tempImageData points to native memory identified by cleanUpId. That memory
        /// has to be handed back through CsC_ReleaseImageData once it has been copied.
        /// </summary>
        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_WaitForImage(int cameraId, out IntPtr tempImageData, out uint imageSize, out uint cleanUpId, out uint imageId, CsC_String filename, uint timeoutMs);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_ReleaseImageData(uint id);

        /// <summary>
        /// Unblocks threads waiting in CsC_WaitForImage on this camera, for example so a wait can
        /// be cancelled before its timeout.
        /// </summary>
        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_WakeUpWaitingImageThreads(int cameraId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_SetLiveViewEnable(int cameraId, byte enable);

        /// <summary>
        /// Same ownership rule as for images: the frame buffer stays native until
        /// CsC_ReleaseLiveViewData is called with cleanUpId. The live view id is 64 bit, while the
        /// image id is 32 bit.
        /// </summary>
        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_WaitForLiveView(int cameraId, out IntPtr tempImageData, [In, Out] CsC_LiveViewImageMeta metaData, out ulong cleanUpId, uint timeoutMs);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_ReleaseLiveViewData(ulong id);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetLiveViewCrop(int cameraId, [In,Out] CsC_ValueRect cropRect);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_SetLiveViewCrop(int cameraId, CsC_ValueRect cropRect);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetLiveViewPreferredMaxDimension(int cameraId, out uint maxDim);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_SetLiveViewPreferredMaxDimension(int cameraId, uint maxDim);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_GetLiveViewFullImageSize(int cameraId, out uint width, out uint height);
    }

    /// <summary>
    /// Listener API. A listener id comes from CsC_RegisterListener and is passed to every other
    /// call here until CsC_DeregisterListener.
    /// </summary>
    internal static class Notifications
    {

        // Camera Info
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public class CsC_CameraInfo
        {
            /// <summary>
            /// A byte flag in which 0 means false. Only read the other fields when it is nonzero.
            /// </summary>
            public byte mIsValid;

            // Interface as "dynamic_cast" for for the right info struct, e.g. CsC_CameraListElement
            public int mConnection;

            public CsC_String mName;
            public CsC_String mSerial;
            public CsC_String mIpV4;

            // This ensures the same memory layout on the other side of the PInvoke
            public uint mConsistency = 0xAABBCCDD;
        }

        // Notification Event
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public class CsC_NotificationEvent
        {
            public int mCameraId;
            public uint mNotificationType;

            // Property Event
            public uint mPropertyId;

            // Camera Event
            public uint mCameraEventId;

            // Sdk Event
            public uint mSdkEventId;
            /// <summary>
            /// Only meaningful for SdkEvent notifications, such as CameraFound or CameraRemoved.
            /// </summary>
            public CsC_CameraInfo mSdkCameraInfo;

            // Progress Event
            // some percent
            public int mTransferProgressInfo;

            // This ensures the same memory layout on the other side of the PInvoke
            public uint mConsistency = 0xAABBCCDD;
        }



        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_RegisterListener(out uint listenerId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_DeregisterListener(uint listenerId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_EnableNotification(uint listenerId, [In] CsC_NotificationEvent eventParams);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_DisableNotification(uint listenerId, [In] CsC_NotificationEvent eventParams);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_DisableAllNotifications(uint listenerId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_EnableCatchAllNotifications(uint listenerId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_DisableCatchAllNotifications(uint listenerId);

        /// <summary>
        /// Releases a thread blocked in CsC_WaitForNotification for this listener, so the thread
        /// can stop without waiting for its timeout.
        /// </summary>
        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_WakeUpWaitingThread(uint listenerId);

        [DllImport(CFunctions._BINDINGS_DLL_NAME)]
        public static extern int CsC_WaitForNotification(uint listenerId, [In, Out] CsC_NotificationEvent notificationEvent, uint timeoutMs, CsC_StringFactory factory);
    }
}
