using GARTARO.CameraSdk.CInterface;

namespace GARTARO.CameraSdk
{
    /// <summary>
    /// One notification from Listener.WaitForNotification: a property or specification change, a
    /// camera event or an SDK event. Only the members that belong to Type are set.
    /// </summary>
    public struct NotificationEvent
    {
        /// <summary>
        /// A property change, or with isSpecificationChange a change of the property's
        /// specification.
        /// </summary>
        public NotificationEvent(Camera camera, uint propertyId, bool isSpecificationChange) : this()
        {
            Type = isSpecificationChange ? NotificationType.SpecificationChange : NotificationType.Property;
            Camera = camera;
            PropertyId = propertyId;
        }

        /// <summary>
        /// A camera event, with the progress of an image transfer and the property it concerns
        /// where there is one.
        /// </summary>
        public NotificationEvent(Camera camera, CameraEventId cameraEventId, int transferProgress, uint? propertyId) : this()
        {
            Type = NotificationType.CameraEvent;
            Camera = camera;
            CameraEventId = cameraEventId;
            TransferProgress = transferProgress;
            PropertyId = propertyId;
        }

        /// <summary>
        /// An SDK event. The camera info's strings are read here, while the cleaner of the wait
        /// still holds them.
        /// </summary>
        internal NotificationEvent(SdkEventId sdkEventId, Notifications.CsC_CameraInfo cameraInfo, int? cameraId) : this()
        {
            Type = NotificationType.SdkEvent;
            SdkEventId = sdkEventId;
            CameraId = cameraId;
            if (cameraInfo != null && cameraInfo.mIsValid != 0)
            {
                CameraDescriptor = new CameraDescriptor((TetherConnection)cameraInfo.mConnection,
                                                        cameraInfo.mName?.Cs_GetString() ?? "",
                                                        cameraInfo.mSerial?.Cs_GetString() ?? "",
                                                        false,
                                                        cameraInfo.mIpV4?.Cs_GetString() ?? "");
            }
        }

        public NotificationType Type { get; }

        /// <summary>
        /// The camera of a property or camera event; null when the camera is no longer open.
        /// </summary>
        public Camera Camera { get; }

        public uint? PropertyId { get; }
        public CameraEventId CameraEventId { get; }

        /// <summary>
        /// The progress of an image transfer in percent.
        /// </summary>
        public int TransferProgress { get; }

        public SdkEventId SdkEventId { get; }

        /// <summary>
        /// The id of the camera that an SDK event concerns, where there is one.
        /// </summary>
        public int? CameraId { get; }

        /// <summary>
        /// The camera that an SDK event concerns, where the SDK described it.
        /// </summary>
        public CameraDescriptor CameraDescriptor { get; }
    }
}
