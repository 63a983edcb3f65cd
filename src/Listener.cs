using System;

namespace GARTARO.CameraSdk
{
    /// <summary>
    /// Listener receives notifications that are sent from the SDK host API to the listener.
    /// </summary>
    /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
    public class Listener : IDisposable
    {
        /// <summary>
        /// Assigned by native registration in the constructor and passed by every subscription and
        /// wait call.
        /// </summary>
        private UInt32 mId;

        public uint Id => mId;

        private bool disposed = false;

        private object disposeMutex = new object();

        public Listener()
        {
            // Make sure the SDK controller is opened when using Camera or Listener
            Sdk.Get.EnsureOpen();

            mId = 0;

            // Register the listener
            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_RegisterListener(out mId));
        }

        /// <summary>
        /// Deregisters the listener if Dispose was never called.
        /// </summary>
        ~Listener()
        {
            Dispose(false);
        }

        /// <summary>
        /// Turn on reception of information about camera property update events.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void EnableNotification(Camera camera, UInt32 propertyId, bool isSpecificationChange = false)
        {
            // Dereferences camera, so it must not be null. isSpecificationChange selects
            // SpecificationChange instead of Property, and the camera event id is zeroed, exactly
            // as in the matching DisableNotification overload.
            CInterface.Notifications.CsC_NotificationEvent c_notificationEvent = new CInterface.Notifications.CsC_NotificationEvent()
            {
                mCameraId = camera.mCameraId,
                mNotificationType = isSpecificationChange ? (UInt32)NotificationType.SpecificationChange : (UInt32)NotificationType.Property,
                mPropertyId = propertyId,
                mCameraEventId = 0
            };

            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_EnableNotification(mId, c_notificationEvent));
        }

        /// <summary>
        /// Turn on reception of information about camera event.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void EnableNotification(Camera camera, CameraEventId cameraEventId)
        {
            // The property id is zeroed for camera events, and camera must not be null.
            CInterface.Notifications.CsC_NotificationEvent c_notificationEvent = new CInterface.Notifications.CsC_NotificationEvent()
            {
                mCameraId = camera.mCameraId,
                mNotificationType = (UInt32)NotificationType.CameraEvent,
                mPropertyId = 0,
                mCameraEventId = (UInt32)cameraEventId
            };

            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_EnableNotification(mId, c_notificationEvent));
        }

        /// <summary>
        /// Turn on reception of information about SDK host events.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void EnableNotification(SdkEventId sdkEvent)
        {
            // SDK host events are not tied to a camera. Camera id 0, property id UInt32.MaxValue
            // and camera event id 0 match DisableNotification(SdkEventId).
            CInterface.Notifications.CsC_NotificationEvent c_notificationEvent = new CInterface.Notifications.CsC_NotificationEvent()
            {
                mNotificationType = (UInt32)NotificationType.SdkEvent,
                mSdkEventId = (UInt32)sdkEvent,
                mPropertyId = UInt32.MaxValue,
                mCameraEventId = 0,
                mCameraId = 0
            };

            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_EnableNotification(mId, c_notificationEvent));
        }

        /// <summary>
        /// Turn on reception of all property change, camera and SDK host events (known to this version of the SDK). Specification change notifications must be enabled separately.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void EnableCatchAllNotifications()
        {
            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_EnableCatchAllNotifications(mId));
        }

        /// <summary>
        /// Turn off reception of information about camera property update events.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void DisableNotification(Camera camera, UInt32 propertyId, bool isSpecificationChange = false)
        {
            CInterface.Notifications.CsC_NotificationEvent c_notificationEvent = new CInterface.Notifications.CsC_NotificationEvent()
            {
                mCameraId = camera.mCameraId,
                mNotificationType = isSpecificationChange ? (UInt32)NotificationType.SpecificationChange : (UInt32)NotificationType.Property,
                mPropertyId = propertyId,
                mCameraEventId = 0
            };

            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_DisableNotification(mId, c_notificationEvent));
        }

        /// <summary>
        /// Turn off reception of information about camera events.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void DisableNotification(Camera camera, CameraEventId cameraEventId)
        {
            CInterface.Notifications.CsC_NotificationEvent c_notificationEvent = new CInterface.Notifications.CsC_NotificationEvent()
            {
                mCameraId = camera.mCameraId,
                mNotificationType = (UInt32)NotificationType.CameraEvent,
                mPropertyId = 0,
                mCameraEventId = (UInt32)cameraEventId
            };

            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_DisableNotification(mId, c_notificationEvent));
        }

        /// <summary>
        /// Turn off reception of information about SDK host events.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void DisableNotification(SdkEventId sdkEvent)
        {
            CInterface.Notifications.CsC_NotificationEvent c_notificationEvent = new CInterface.Notifications.CsC_NotificationEvent()
            {
                mNotificationType = (UInt32)NotificationType.SdkEvent,
                mSdkEventId = (UInt32)sdkEvent,
                mPropertyId = UInt32.MaxValue,
                mCameraEventId = 0,
                mCameraId = 0
            };

            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_DisableNotification(mId, c_notificationEvent));
        }

        /// <summary>
        /// Turn off reception of all notifications. Also turns off reception of .catchAll notifications.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void DisableAllNotifications()
        {
            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_DisableAllNotifications(mId));
        }

        /// <summary>
        /// Turn off reception of all property change, camera and SDK host events (known to this version of the SDK). Specification change notifications must be disabled separately.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void DisableCatchAllNotification()
        {
            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_DisableCatchAllNotifications(mId));
        }

        /// <summary>
        /// Wake up a thread waiting for notifications from the SDK. When waking up a thread waiting for notifications an empty notification is returned.
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public void WakeUpWaitingThread()
        {
            SdkException.ThrowOnNonSuccess(CInterface.Notifications.CsC_WakeUpWaitingThread(mId));
        }

        /// <summary>
        /// Block until a notification entity occurs that matches one of the subscribed notifications. 
        /// </summary>
        /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
        public NotificationEvent? WaitForNotification(UInt32 timeoutMs = 0)
        {
            CInterface.Notifications.CsC_NotificationEvent c_notificationEvent = new CInterface.Notifications.CsC_NotificationEvent();
            // The nested camera info is created before the call so the native side has an object
            // to fill for SDK events.
            c_notificationEvent.mSdkCameraInfo = new CInterface.Notifications.CsC_CameraInfo();

            using (var handleCleaner = new CInterface.GcHandleCleaner("csc string factory"))
            {
                var stringFactory = new CInterface.CsC_StringFactory(handleCleaner);

                handleCleaner.CleanEventually(c_notificationEvent.mSdkCameraInfo);
                handleCleaner.CleanEventually(c_notificationEvent);

                int results = CInterface.Notifications.CsC_WaitForNotification(mId, c_notificationEvent, timeoutMs, stringFactory);

                // A notification timeout returns null instead of throwing; every other nonzero
                // result throws below.
                if (results == (int)ErrorCode.kErrorNotificationTimeOut)
                {
                    return null;
                }

                SdkException.ThrowOnNonSuccess(results);

                // Checked only after a success code. The struct must come back carrying this fixed
                // marker; any other value is treated as a layout mismatch with the native side and
                // throws kErrorSdkDataAlignmentFailure.
                if (c_notificationEvent.mConsistency != 0xAABBCCDDu)
                {
                    throw new SdkException(ErrorCode.kErrorSdkDataAlignmentFailure,
                        "The internal C layer returned inconsistent data. Structs might have have changed.");
                }

                // The Camera is looked up by id in the registry and is null when no live wrapper
                // has that id, for example after it was closed.
                switch ((NotificationType)c_notificationEvent.mNotificationType)
                {
                    case NotificationType.Property:
                        return new NotificationEvent(GetCamera(c_notificationEvent.mCameraId), c_notificationEvent.mPropertyId, false);

                    case NotificationType.CameraEvent:
                        return new NotificationEvent(
                            GetCamera(c_notificationEvent.mCameraId),
                            (CameraEventId)c_notificationEvent.mCameraEventId,
                            c_notificationEvent.mTransferProgressInfo,
                            c_notificationEvent.mPropertyId == 0 ? (UInt32?)null : c_notificationEvent.mPropertyId);

                    case NotificationType.SdkEvent:
                        return new NotificationEvent(
                            (SdkEventId)c_notificationEvent.mSdkEventId,
                            c_notificationEvent.mSdkCameraInfo,
                            c_notificationEvent.mCameraId == -1 ? (int?)null : c_notificationEvent.mCameraId);

                    case NotificationType.SpecificationChange:
                        return new NotificationEvent(GetCamera(c_notificationEvent.mCameraId), c_notificationEvent.mPropertyId, true);

                    default:
                        // Any other type code throws NotSupportedException, not SdkException.
                        throw new NotSupportedException(string.Format("C# SDK cannot handle notifications of type: {0}", c_notificationEvent.mNotificationType));
                }
            }
        }

        /// <summary>
        /// Throws kErrorCameraNotOpen when IsOpen reports false; IsOpen itself throws SdkException
        /// when the native call fails.
        /// </summary>
        private void ThrowIfCameraNotOpen(Camera camera)
        {
            if (!camera.IsOpen())
            {
                throw new SdkException(ErrorCode.kErrorCameraNotOpen);
            }
        }

        /// <summary>
        /// Returns null for an id that is not registered.
        /// </summary>
        private Camera GetCamera(int cameraId)
        {
            return Camera.GetActiveCamera(cameraId);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Deregistration is guarded by disposeMutex and runs at most once. If it fails in
        /// Dispose(), disposed stays false and the exception propagates, which also skips
        /// GC.SuppressFinalize, so the finaliser tries again. The finaliser ignores a failure, as
        /// an exception there would end the process.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (disposeMutex)
            {
                if (!disposed)
                {
                    int result = CInterface.Notifications.CsC_DeregisterListener(mId);
                    if (disposing)
                    {
                        SdkException.ThrowOnNonSuccess(result);
                    }

                    disposed = true;
                }
            }
        }
    }
}
