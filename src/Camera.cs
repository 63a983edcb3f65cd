using GARTARO.CameraSdk.CInterface;
using Notifications = GARTARO.CameraSdk.CInterface.Notifications;
using CameraCs = GARTARO.CameraSdk.CInterface.Camera;
using System;
using System.Collections.Generic;
using System.Text;

namespace GARTARO.CameraSdk
{
    /// <summary>
    /// User-sided object representing a camera object
    /// </summary>
    public class Camera : IDisposable
    {
        /// <summary>
        /// Maps each native camera id to the one wrapper created for it, so a notification that
        /// carries only an id resolves back to the same Camera object. The references are weak, so
        /// a Camera that the caller drops is still finalised and closed. Every access locks the
        /// dictionary itself.
        /// </summary>
        static Dictionary<int, WeakReference<Camera>> activeCameras = new Dictionary<int, WeakReference<Camera>>();

        internal int mCameraId;

        private bool disposed = false;

        /// <summary>
        /// If the id is already registered, the existing wrapper is kept and this one is not added.
        /// </summary>
        private static void AddAsActive(Camera cam)
        {
            lock (activeCameras)
            {
                if (!activeCameras.ContainsKey(cam.mCameraId))
                {
                    activeCameras.Add(cam.mCameraId, new WeakReference<Camera>(cam));
                }
            }
        }

        /// <summary>
        /// Returns null for an id that is not registered, including one whose Camera was closed or
        /// collected.
        /// </summary>
        internal static Camera GetActiveCamera(int camId)
        {
            lock (activeCameras)
            {
                Camera camera = null;
                return activeCameras.ContainsKey(camId) && activeCameras[camId].TryGetTarget(out camera) ? camera : null;
            }
        }

        /// <summary>
        /// Removing an id that is not registered does nothing.
        /// </summary>
        private static void RemoveActive(Camera cam)
        {
            lock (activeCameras)
            {
                if (activeCameras.ContainsKey(cam.mCameraId))
                {
                    activeCameras.Remove(cam.mCameraId);
                }
            }
        }

        /// <summary>
        /// Guards the disposed flag so concurrent Dispose calls cannot both close the camera.
        /// </summary>
        private object disposeMutex = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        private Camera(int cameraId)
        {
            this.mCameraId = cameraId;
            AddAsActive(this);
        }

        /// <summary>
        /// Closes the native camera if Dispose was never called.
        /// </summary>
        ~Camera()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs once before any Camera member is first used, including the static open and list
        /// methods, so the SDK is open before the first native call.
        /// </summary>
        static Camera()
        {
            // Make sure the SDK controller is opened when using Camera or Listener
            Sdk.Get.EnsureOpen();
        }

        /// <summary>
        /// Zero is success. Any other code is thrown as an SdkException carrying that value cast to
        /// ErrorCode, even when ErrorCode has no member for it.
        /// </summary>
        private static void ThrowOnNonSuccess(int errorCode)
        {
            if (errorCode != 0)
            {
                throw new SdkException((ErrorCode)errorCode);
            }
        }

        /// <summary>
        /// Disconnect the camera from the SDK.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void Close()
        {
            // The registry entry is removed before the native close. Even when the close throws,
            // this id no longer resolves to this object, and later notifications for it yield a
            // null camera.
            RemoveActive(this);
            ThrowOnNonSuccess(CameraCs.CsC_CloseCamera(mCameraId));
        }

        /// <summary>
        /// Check if the camera is open in the SDK.
        /// </summary>
        /// <returns>
        /// If the camera is open in the SDK the method returns true. Returns false if the camera is closed.
        /// </returns>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public bool IsOpen()
        {
            byte isOpen = 0;
            ThrowOnNonSuccess(CameraCs.CsC_IsCameraOpen(mCameraId, out isOpen));
            // Only kTrue counts as open; any other nonzero byte reads as closed.
            return isOpen == CFunctions.kTrue;
        }

        /// <summary>
        /// Get the connection type of the camera, e.g. USB or IP. 
        /// </summary>
        /// <returns>
        /// The camera connection type.
        /// </returns>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public TetherConnection GetConnectionType()
        {
            int connection = -1;
            ThrowOnNonSuccess(CameraCs.CsC_GetConnectionType(mCameraId, out connection));
            // A value outside TetherConnection throws NotSupportedException here, while
            // GetAvailableCameras maps the same case to Undefined.
            if (Enum.IsDefined(typeof(TetherConnection), connection))
            {
                return (TetherConnection)connection;
            }
            else
            {
                throw new NotSupportedException(string.Format("Invalid connection-type return from camera-sdk: {0}", connection));
            }
        }

        /// <summary>
        /// Lists available cameras connected to the computer over USB or Ethernet.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public static IEnumerable<CameraDescriptor> GetAvailableCameras()
        {
            List<CameraCs.CsC_CameraListElement> cCameraList = new List<CameraCs.CsC_CameraListElement>();
            using (var handleCleaner = new GcHandleCleaner("GetAvailableCameras"))
            {
                // The native call fills cCameraList, and its elements are read after the using
                // block has disposed the cleaner.
                ThrowOnNonSuccess(CameraCs.CsC_GetAvailableCameras(new CameraCs.CsC_CameraList(cCameraList, handleCleaner)));
            }

            List<CameraDescriptor> toReturnCameraList = new List<CameraDescriptor>();

            foreach (CameraCs.CsC_CameraListElement cam in cCameraList)
            {
                TetherConnection c = TetherConnection.Undefined;
                // An unknown connection value is only logged to the console and reported as
                // Undefined, so one such camera does not make the whole listing throw.
                if (!Enum.IsDefined(typeof(TetherConnection), cam.mConnection))
                {
                    Console.WriteLine(string.Format("{0}: Invalid connection: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, cam.mConnection));
                    c = TetherConnection.Undefined;
                }
                else
                {
                    c = (TetherConnection)cam.mConnection;
                }
                // Null strings from the native list become empty strings, so CameraDescriptor
                // never receives null for name, serial number or address.
                string name = cam.mName != null ? cam.mName : "";
                string serialNum = cam.mSerialNum != null ? cam.mSerialNum : "";
                string ipV4 = cam.mIPv4 != null ? cam.mIPv4 : "";

                bool isOpen = cam.mIsOpen == CFunctions.kTrue;

                CameraDescriptor cd = new CameraDescriptor(c, name, serialNum, isOpen, ipV4);
                toReturnCameraList.Add(cd);
            }

            // The list is built eagerly, so enumerating the result makes no further native calls.
            return toReturnCameraList;
        }

        /// <summary>
        /// Opens a USB connected camera and takes control of the camera. 
        /// </summary>
        /// <param name="serialNum">
        /// The serial number of the camera.
        /// </param> 
        /// <param name="password">
        /// The password on the camera. The default password is blank.
        /// </param>
        /// <returns>
        /// Camera object.
        /// </returns>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public static Camera OpenUsbCamera(string serialNum = null, string password = null)
        {
            int cameraId;
            // A null serial number or password is passed to the native open unchanged. If the open
            // fails, ThrowOnNonSuccess throws before the constructor runs, so nothing is
            // registered.
            ThrowOnNonSuccess(CameraCs.CsC_OpenUsbCamera(out cameraId, serialNum, password));
            return new Camera(cameraId);
        }

        /// <summary>
        /// Opens a Ethernet connected camera and takes control of the camera. 
        /// </summary>
        /// <param name="ipAddress">
        /// The IP-Address of the camera.
        /// </param>
        /// <param name="password">
        /// The password on the camera. The default password is blank.
        /// </param>
        /// <returns>
        /// Camera object.
        /// </returns>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public static Camera OpenIpCamera(string ipAddress, string password = null)
        {
            int cameraId;
            // As in OpenUsbCamera, the wrapper is created and registered only after the native
            // open succeeds.
            ThrowOnNonSuccess(CameraCs.CsC_OpenIpCamera(out cameraId, ipAddress, password));
            return new Camera(cameraId);
        }

        /// <summary>
        /// Collect All Property Ids in an iteratable list.
        /// </summary>
        /// <returns>IEnumerable uint</returns>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public IEnumerable<uint> GetAllPropertyIds()
        {
            List<UInt32> temp = new List<UInt32>();
            using (GcHandleCleaner gcHandleCleaner = new GcHandleCleaner("GetAllPropertyIds"))
            {
                CsC_UIntList uintList = new CsC_UIntList(temp, gcHandleCleaner);
                ThrowOnNonSuccess(CameraCs.CsC_GetAllPropertyIds(mCameraId, uintList));
            }
            // The result is a separate copy, so callers never hold the list the native call wrote
            // into.
            List<UInt32> toReturn = new List<UInt32>();
            foreach (UInt32 number in temp)
            {
                toReturn.Add(number);
            }
            return toReturn;
        }

        /// <summary>
        /// Get specification data for a property.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public PropertySpec GetPropertySpec(uint propertyId)
        {
            PropertySpec propertySpec = new PropertySpec();
            using (var handleCleaner = new GcHandleCleaner("GetPropertySpec"))
            {
                CsC_StringFactory stringFactory = new CsC_StringFactory(handleCleaner);
                CsC_PropertySpecification c_propertySpec = new CsC_PropertySpecification(handleCleaner);
                // We ignore the return code in this context. If the property is not supported the fields are returned empty/zero
                CameraCs.CsC_GetPropertySpec(mCameraId, propertyId, c_propertySpec, stringFactory);

                propertySpec.Id = c_propertySpec.mPropertyId;
                // The return code above is ignored, but ConvertFrom still throws
                // kErrorPropertyUnknownType for a value type it does not handle, so this method
                // can still throw.
                propertySpec.Value = ConvertFrom(c_propertySpec.mValue);
                propertySpec.Name = c_propertySpec.mName != null ? c_propertySpec.mName.Cs_GetString() : "";
                propertySpec.GroupName = c_propertySpec.mGroup != null ? c_propertySpec.mGroup.Cs_GetString() : "";
                // Convert.ToBoolean treats any nonzero value as true.
                propertySpec.ReadOnly = Convert.ToBoolean(c_propertySpec.mReadOnly);
                propertySpec.Enabled = Convert.ToBoolean(c_propertySpec.mEnabled);
                // The cast is unchecked, so a level with no PropertyUserLevel member passes
                // through as its raw number.
                propertySpec.UserLevel = (PropertyUserLevel)c_propertySpec.mUserLevel;
                propertySpec.SelectOnly = Convert.ToBoolean(c_propertySpec.mSelectOnly);
                propertySpec.DisplayAsHex = Convert.ToBoolean(c_propertySpec.mDisplayAsHex);
                propertySpec.RefreshRequired = Convert.ToBoolean(c_propertySpec.mRefreshRequired);
                propertySpec.UnitString = c_propertySpec.mUnitString != null ? c_propertySpec.mUnitString.Cs_GetString() : "";
                propertySpec.Description = c_propertySpec.mDescription != null ? c_propertySpec.mDescription.Cs_GetString() : "";
                propertySpec.DisplayIndex = c_propertySpec.mDisplayIndex;
                propertySpec.Default = ConvertFrom(c_propertySpec.mDefault);
                // Add minmax
                if (Convert.ToBoolean(c_propertySpec.mRange.mHas))
                {
                    // Range is only created when mHas is nonzero. It is null otherwise, and
                    // Range.Has is always true when Range is present.
                    propertySpec.Range = new PropertyRange();
                    propertySpec.Range.Has = Convert.ToBoolean(c_propertySpec.mRange.mHas);
                    propertySpec.Range.Min = ConvertFrom(c_propertySpec.mRange.mMin);
                    propertySpec.Range.Max = ConvertFrom(c_propertySpec.mRange.mMax);
                }
                // Add valuemapper
                IList<CsC_PropertyValue> valueList = c_propertySpec.Cs_GetValueList();
                // ValueMapper stays null when the native list is null or empty; it is never an
                // empty array.
                if (valueList != null && valueList.Count > 0)
                {
                    propertySpec.ValueMapper = new PropertyValue[valueList.Count];
                    int index = 0;
                    foreach (CsC_PropertyValue c_value in valueList)
                    {
                        propertySpec.ValueMapper[index++] = ConvertFrom(c_value);
                    }
                }
                // Translate default enum value to text, if value mapping is available.
                if (propertySpec.Default.Type == PropertyType.Enum && valueList != null)
                {
                    foreach (CsC_PropertyValue c_value in valueList)
                    {
                        if (propertySpec.Default.IntValue == c_value.mInt)
                        {
                            propertySpec.Default = ConvertFrom(c_value);
                            break;
                        }
                    }
                }
            }
            return propertySpec;
        }

        /// <summary>
        /// Sets the value of a specific property
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void SetProperty(UInt32 propertyId, PropertyValue value)
        {
            // The native string built below must stay alive until CsC_SetPropertyValue returns, so
            // the call sits inside this using block.
            using (GcHandleCleaner gcHandleCleaner = new GcHandleCleaner("SetProperty"))
            {
                CsC_PropertyValue c_propertyValue = new CsC_PropertyValue();
                c_propertyValue.mType = (int)value.Type;

                switch (value.Type)
                {
                    case PropertyType.Bool:
                    case PropertyType.Int32:
                    case PropertyType.UInt32:
                    case PropertyType.Int64:
                    case PropertyType.UInt64:
                    case PropertyType.Enum:
                    case PropertyType.Time:
                        // A null IntValue is sent as 0, and a null FloatValue below is sent as
                        // 0.0.
                        c_propertyValue.mInt = value.IntValue ?? 0;
                        break;
                    case PropertyType.Float64:
                        c_propertyValue.mDouble = value.FloatValue ?? 0;
                        break;
                    case PropertyType.String:
                        // A null StringValue is sent as an empty string.
                        c_propertyValue.mString = new CsC_String(new StringBuilder(value.StringValue != null ? value.StringValue : ""), gcHandleCleaner);
                        break;
                    case PropertyType.Point:
                        ConvertFromTo(value.PointValue, c_propertyValue.mPoint);
                        break;
                    case PropertyType.Area:
                        ConvertFromTo(value.AreaValue, c_propertyValue.mArea);
                        break;
                    case PropertyType.AreaFloat:
                        ConvertFromTo(value.AreaFloatValue, c_propertyValue.mAreaFloat);
                        break;
                    case PropertyType.Rect:
                        ConvertFromTo(value.RectValue, c_propertyValue.mRect);
                        break;
                    case PropertyType.ColorRGBFloat:
                    case PropertyType.ColorARGBFloat:
                        ConvertFromTo(value.ColorValue, c_propertyValue.mColor);
                        break;
                    case PropertyType.Range:
                        ConvertFromTo(value.RangeValue, c_propertyValue.mRange);
                        break;
                    case PropertyType.RangeFloat:
                        ConvertFromTo(value.RangeFloatValue, c_propertyValue.mRangeFloat);
                        break;
                    default:
                        // Undefined and any unlisted type throw before the native call, although
                        // ConvertFrom accepts Undefined when reading.
                        throw new SdkException(ErrorCode.kErrorPropertyUnknownType);
                }
                ThrowOnNonSuccess(CameraCs.CsC_SetPropertyValue(mCameraId, propertyId, c_propertyValue));
            }
        }

        /// <summary>
        /// Gets the value of a specific property
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public PropertyValue GetProperty(UInt32 propertyId)
        {
            using (GcHandleCleaner gcHandleCleaner = new GcHandleCleaner("GetProperty"))
            {
                CsC_StringFactory stringFactory = new CsC_StringFactory(gcHandleCleaner);
                CsC_PropertyValue c_propertyValue = new CsC_PropertyValue();
                // The string factory lets the native side create strings. ConvertFrom reads them
                // before the cleaner is disposed, so the return must stay inside the using block.
                ThrowOnNonSuccess(CameraCs.CsC_GetPropertyValue(mCameraId, propertyId, c_propertyValue, stringFactory));
                return ConvertFrom(c_propertyValue);
            }
        }

        /// <summary>
        /// Trigger capture. 
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void TriggerCapture()
        {
            ThrowOnNonSuccess(CameraCs.CsC_TriggerCapture(mCameraId));
        }

        /// <summary>
        /// Enables or disables automatic receiving of captured images on the SDK host. By default, the host automatically downloads the captured images from the camera. To disable automatic downloading of images use this method with the (0) disabler argument.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void EnableImageReceiving(bool enable)
        {
            ThrowOnNonSuccess(CameraCs.CsC_EnableImageReceiving(mCameraId, enable ? CFunctions.kTrue : CFunctions.kFalse));
        }

        /// <summary>
        /// Sets the size of the capture storage buffer in the SDK host memory. The SDK host stores captured images in the host storage buffer until WaitForImage fetches the images from the storage buffer. The default size of the storage buffer is 1024 Mb.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void SetHostStorageCapacity(UInt32 capacityMB)
        {
            ThrowOnNonSuccess(CameraCs.CsC_SetHostStorageCapacity(mCameraId, capacityMB));
        }

        /// <summary>
        /// Wake up all threads waiting for images from the camera and return gracefully.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void WakeUpWaitingImageThreads()
        {
            ThrowOnNonSuccess(CameraCs.CsC_WakeUpWaitingImageThreads(mCameraId));
        }

        /// <summary>
        /// Waits until a image is captured or the time specified in the timeout argument has passed. Images will be captured using TriggerCapture.
        /// </summary>
        /// <param name="timeoutMs">timeout in ms bt default set to 0 and a value 0 means wait forever</param>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public IIQImageFile WaitForImage(UInt32 timeoutMs = 0)
        {
            using (GcHandleCleaner gcHandleCleaner = new GcHandleCleaner("WaitForImage"))
            {
                IntPtr imageData;
                UInt32 size;
                UInt32 cleanUpId;
                UInt32 imageId;

                // Empty buffer that the native call writes the image file path into.
                CsC_String iiqFilePath = new CsC_String(new StringBuilder(""), gcHandleCleaner);

                int results = CameraCs.CsC_WaitForImage(mCameraId, out imageData, out size, out cleanUpId, out imageId, iiqFilePath, timeoutMs);

                // A receiver timeout returns null instead of throwing. Every other nonzero result
                // throws through ThrowOnNonSuccess, and the out values are only used after that.
                if (results == (int)ErrorCode.kErrorImageReceiverTimeout)
                {
                    return null;
                }

                ThrowOnNonSuccess(results);

                // The pixel buffer stays owned by the native side until the returned IIQImageFile
                // invokes this callback, which releases it by cleanUpId. Leaving the using block
                // does not free it, but the path string is read before the block ends.
                return new IIQImageFile(iiqFilePath.Cs_GetString(), size, imageData, () => CameraCs.CsC_ReleaseImageData(cleanUpId));
            }
        }

        /// <summary>
        /// Start or Stop live view.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void SetLiveViewEnable(bool enable)
        {
            ThrowOnNonSuccess(CameraCs.CsC_SetLiveViewEnable(mCameraId, enable ? CFunctions.kTrue : CFunctions.kFalse));
        }

        /// <summary>
        /// Waits until a live view image is available. To modify the live view parameters, use GetLiveViewConfiguration().
        /// </summary>
        /// <param name="timeoutMs">The number of milliseconds to wait until returning if no image was available.</param>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public LiveViewImage WaitForLiveView(UInt32 timeoutMs = 0)
        {
            CsC_LiveViewImageMeta imageMeta = new CsC_LiveViewImageMeta();
            UInt64 cleanUpId = 0;
            IntPtr uncompressedImageData;

            // imageMeta is filled by the native call. Its crop and size fields are copied into new
            // managed objects below, so the returned image does not refer to it.
            var results = CameraCs.CsC_WaitForLiveView(
                mCameraId,
                out uncompressedImageData,
                imageMeta,
                out cleanUpId,
                timeoutMs);

            if (results == (int)ErrorCode.kErrorImageReceiverTimeout)
            {
                // No warning to user. Live view is supposed to not get images.
                return null;
            }
            ThrowOnNonSuccess(results);

            ValueRect sourceCrop = new ValueRect()
            {
                Pos = new ValuePoint { X = imageMeta.mSourceCrop.pos.x, Y = imageMeta.mSourceCrop.pos.y },
                Size = new ValueArea { Width = imageMeta.mSourceCrop.size.width, Height = imageMeta.mSourceCrop.size.height }
            };

            ValueRect requestedCrop = new ValueRect()
            {
                Pos = new ValuePoint { X = imageMeta.mRequestedCrop.pos.x, Y = imageMeta.mRequestedCrop.pos.y },
                Size = new ValueArea { Width = imageMeta.mRequestedCrop.size.width, Height = imageMeta.mRequestedCrop.size.height }
            };

            ValueArea fullImageSize = new ValueArea { Width = imageMeta.mFullImageSize.width, Height = imageMeta.mFullImageSize.height };

            // As with WaitForImage, the frame buffer is released only when the LiveViewImage
            // invokes this callback with cleanUpId.
            return new LiveViewImage(
                imageMeta.mImageSize,
                uncompressedImageData,
                imageMeta.mWidth,
                imageMeta.mHeight,
                sourceCrop,
                requestedCrop,
                fullImageSize,
                imageMeta.mPixelSize,
                imageMeta.mFormat,
                () => CameraCs.CsC_ReleaseLiveViewData(cleanUpId));
        }

        /// <summary>
        /// Gets the live view configuration of the camera.
        /// </summary>
        public LiveViewConfiguration GetLiveViewConfiguration()
        {
            // No native call here; the configuration object only keeps a reference to this camera.
            return new LiveViewConfiguration() { mCamera = this };
        }

        /// <summary>
        /// Reverse of SetProperty's switch. Every type fills PresentationString, and Undefined is
        /// read as a string, so mPresentationString, and then mString, must be non-null. Unknown
        /// type codes throw.
        /// </summary>
        private static PropertyValue ConvertFrom(CsC_PropertyValue c_propertyValue)
        {
            PropertyValue propertyValue = new PropertyValue((PropertyType)c_propertyValue.mType);
            propertyValue.PresentationString = c_propertyValue.mPresentationString.Cs_GetString();
            switch (((PropertyType)c_propertyValue.mType))
            {
                case PropertyType.Bool:
                case PropertyType.Int32:
                case PropertyType.UInt32:
                case PropertyType.Int64:
                case PropertyType.UInt64:
                case PropertyType.Enum:
                case PropertyType.Time:
                    propertyValue.IntValue = c_propertyValue.mInt;
                    break;
                case PropertyType.Float64:
                    propertyValue.FloatValue = c_propertyValue.mDouble;
                    break;
                case PropertyType.Point:
                    propertyValue.PointValue = ConvertFrom(c_propertyValue.mPoint);
                    break;
                case PropertyType.Area:
                    propertyValue.AreaValue = ConvertFrom(c_propertyValue.mArea);
                    break;
                case PropertyType.AreaFloat:
                    propertyValue.AreaFloatValue = ConvertFrom(c_propertyValue.mAreaFloat);
                    break;
                case PropertyType.Rect:
                    propertyValue.RectValue = ConvertFrom(c_propertyValue.mRect);
                    break;
                case PropertyType.ColorRGBFloat:
                case PropertyType.ColorARGBFloat:
                    propertyValue.ColorValue = ConvertFrom(c_propertyValue.mColor);
                    break;
                case PropertyType.Range:
                    propertyValue.RangeValue = ConvertFrom(c_propertyValue.mRange);
                    break;
                case PropertyType.RangeFloat:
                    propertyValue.RangeFloatValue = ConvertFrom(c_propertyValue.mRangeFloat);
                    break;
                case PropertyType.Undefined:
                case PropertyType.String:
                    propertyValue.StringValue = c_propertyValue.mString.Cs_GetString();
                    break;
                default:
                    throw new SdkException(ErrorCode.kErrorPropertyUnknownType);
            }
            return propertyValue;
        }

        internal static ValueRect ConvertFrom(CsC_ValueRect c_rect)
        {
            return new ValueRect { Pos = ConvertFrom(c_rect.pos), Size = ConvertFrom(c_rect.size) };
        }

        private static ValuePoint ConvertFrom(CsC_ValuePoint c_point)
        {
            return new ValuePoint { X = c_point.x, Y = c_point.y };
        }

        private static ValueColorFloat ConvertFrom(CsC_ValueColorFloat c_color)
        {
            return new ValueColorFloat { Alpha = c_color.alpha, Red = c_color.red, Green = c_color.green, Blue = c_color.blue };
        }

        private static ValueArea ConvertFrom(CsC_ValueArea c_area)
        {
            return new ValueArea { Width = c_area.width, Height = c_area.height };
        }

        private static ValueAreaFloat ConvertFrom(CsC_ValueAreaFloat c_area)
        {
            return new ValueAreaFloat { Width = c_area.width, Height = c_area.height };
        }

        private static ValueRange ConvertFrom(CsC_ValueRange c_range)
        {
            return new ValueRange { Min = c_range.min, Max = c_range.max };
        }

        private static ValueRangeFloat ConvertFrom(CsC_ValueRangeFloat c_range)
        {
            return new ValueRangeFloat { Min = c_range.min, Max = c_range.max };
        }

        /// <summary>
        /// A null rect leaves the native rect as constructed, while the helpers below write zeros
        /// for null.
        /// </summary>
        internal static void ConvertFromTo(ValueRect rect, CsC_ValueRect c_rect)
        {
            if (rect != null)
            {
                ConvertFromTo(rect.Pos, c_rect.pos);
                ConvertFromTo(rect.Size, c_rect.size);
            }
        }

        /// <summary>
        /// Null input writes zeros rather than throwing.
        /// </summary>
        private static void ConvertFromTo(ValuePoint point, CsC_ValuePoint c_point)
        {
            c_point.x = point != null ? point.X : 0;
            c_point.y = point != null ? point.Y : 0;
        }

        private static void ConvertFromTo(ValueColorFloat color, CsC_ValueColorFloat c_color)
        {
            c_color.alpha = color != null ? color.Alpha : 0;
            c_color.red = color != null ? color.Red : 0;
            c_color.green = color != null ? color.Green : 0;
            c_color.blue = color != null ? color.Blue : 0;
        }

        private static void ConvertFromTo(ValueArea area, CsC_ValueArea c_area)
        {
            c_area.width = area != null ? area.Width : 0;
            c_area.height = area != null ? area.Height : 0;
        }

        private static void ConvertFromTo(ValueAreaFloat area, CsC_ValueAreaFloat c_area)
        {
            c_area.width = area != null ? area.Width : 0;
            c_area.height = area != null ? area.Height : 0;
        }

        private static void ConvertFromTo(ValueRange range, CsC_ValueRange c_range)
        {
            c_range.min = range != null ? range.Min : 0;
            c_range.max = range != null ? range.Max : 0;
        }

        private static void ConvertFromTo(ValueRangeFloat range, CsC_ValueRangeFloat c_range)
        {
            c_range.min = range != null ? range.Min : 0;
            c_range.max = range != null ? range.Max : 0;
        }

        public override string ToString()
        {
            return "GARTARO.CameraSdk.Camera: Id=" + mCameraId;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Serialised by disposeMutex and idempotent, so Close runs at most once per instance.
        /// Explicit disposal and finalisation take the same path because disposing is not
        /// consulted. An SdkException from Close is swallowed, so the object is marked disposed
        /// even when the native close fails.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (disposeMutex)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    Close();
                }
                catch (SdkException)
                {
                    // Camera already closed
                }

                disposed = true;
            }
        }
    }
}
