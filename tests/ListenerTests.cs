/*
 * Tests Listener subscriptions on a USB camera and a loopback IP camera: property, camera-event
 * and SDK-event subscriptions deliver only what was enabled, catch-all delivers property, camera
 * and SDK events but not specification changes, and each disable ends its subscription. Further
 * checks cover waking a wait so it returns null, refusing waits on a disposed listener, and
 * finalising a dropped listener after the SDK closed. Drain reads until a 200 ms gap, so each
 * assertion sees the events caused by the actions just before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GARTARO.CameraSdk;
using Xunit;

namespace GARTARO.CameraSdk.Tests
{
    public class ListenerTests
    {
        private static uint WritableId(Camera camera, PropertyType type)
        {
            // Takes the first writable property of the type; First throws if there is none, which
            // fails the test.
            return camera.GetAllPropertyIds().Select(camera.GetPropertySpec).First(s => s.Value.Type == type && !s.ReadOnly).Id;
        }

        /// <summary>
        /// Every notification that comes within 200 ms of the one before.
        /// </summary>
        private static List<NotificationEvent> Drain(Listener listener)
        {
            var events = new List<NotificationEvent>();
            // Stops at the first wait of 200 ms that brings nothing; a later event is left for the
            // next Drain.
            for (NotificationEvent? next = listener.WaitForNotification(200); next != null; next = listener.WaitForNotification(200))
            {
                events.Add(next.Value);
            }
            return events;
        }

        /// <summary>
        /// NoInlining keeps the listener a local of this method alone, so once it returns the
        /// test's frame holds no reference and GC.Collect can finalise it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DropListener()
        {
            // The listener gets a subscription and is then dropped without Dispose.
            new Listener().EnableCatchAllNotifications();
        }

        [Fact]
        public async Task ListenersReceiveWhatTheySubscribedTo()
        {
            using (Camera camera = Camera.OpenUsbCamera())
            {
                var listener = new Listener();
                uint number = WritableId(camera, PropertyType.Int32);
                listener.EnableNotification(camera, number);
                // The Float64 property is not subscribed, so the Single below also shows that its
                // change is not delivered.
                camera.SetProperty(WritableId(camera, PropertyType.Float64), 0.5);
                camera.SetProperty(number, 3);
                NotificationEvent changed = Assert.Single(Drain(listener));
                Assert.Equal(NotificationType.Property, changed.Type);
                Assert.Same(camera, changed.Camera);
                Assert.Equal(number, changed.PropertyId);

                listener.EnableNotification(camera, CameraEventId.ImageReady);
                camera.TriggerCapture();
                // The image is taken and disposed so the capture completes and the ImageReady
                // event follows.
                camera.WaitForImage(1000).Dispose();
                NotificationEvent ready = Assert.Single(Drain(listener));
                Assert.Equal(CameraEventId.ImageReady, ready.CameraEventId);
                Assert.Same(camera, ready.Camera);

                // SDK event subscriptions take no camera.
                listener.EnableNotification(SdkEventId.CameraOpened);
                using (Camera ip = Camera.OpenIpCamera("127.0.0.1"))
                {
                    NotificationEvent opened = Assert.Single(Drain(listener));
                    Assert.Equal(SdkEventId.CameraOpened, opened.SdkEventId);
                    // The descriptor comes from the camera info that the SDK event carries.
                    Assert.Equal(TetherConnection.TCPIP, opened.CameraDescriptor.Connection);
                    Assert.Equal("127.0.0.1", opened.CameraDescriptor.IPv4);
                }

                Task<NotificationEvent?> waiting = Task.Run(() => listener.WaitForNotification(0));
                while (await Task.WhenAny(waiting, Task.Delay(50)) != waiting)
                {
                    listener.WakeUpWaitingThread();
                }
                Assert.Null(await waiting);

                // Disposed by hand rather than by using, so the wait on the disposed listener can
                // be checked.
                listener.Dispose();
                Assert.Equal(ErrorCode.kErrorNotificationListenerNotRegistered,
                             Assert.Throws<SdkException>(() => listener.WaitForNotification(10)).ErrorCode);
            }
        }

        [Fact]
        public void CatchAllLeavesOutSpecificationChangesAndDisablingEndsSubscriptions()
        {
            using (Camera camera = Camera.OpenUsbCamera())
            using (var listener = new Listener())
            {
                uint number = WritableId(camera, PropertyType.Int32);
                listener.EnableCatchAllNotifications();
                camera.SetProperty(number, 4);
                // Catch-all is on, yet only Property arrives, no SpecificationChange.
                Assert.Equal(new[] { NotificationType.Property }, Drain(listener).Select(e => e.Type));
                camera.TriggerCapture();
                camera.WaitForImage(1000).Dispose();
                // One capture yields, in this order, transfer begin, a single progress event and
                // ready.
                Assert.Equal(new[] { CameraEventId.ImageTransferBegin, CameraEventId.ImageTransferProgress, CameraEventId.ImageReady },
                             Drain(listener).Select(e => e.CameraEventId));
                using (Camera ip = Camera.OpenIpCamera("127.0.0.1"))
                {
                }
                // Opening and closing the IP camera gives CameraOpened then CameraClosed.
                Assert.Equal(new[] { SdkEventId.CameraOpened, SdkEventId.CameraClosed }, Drain(listener).Select(e => e.SdkEventId));

                listener.EnableNotification(camera, number, true);
                camera.SetProperty(number, 5);
                // With catch-all still on, true adds specification changes, so one SetProperty
                // yields Property then SpecificationChange.
                Assert.Equal(new[] { NotificationType.Property, NotificationType.SpecificationChange }, Drain(listener).Select(e => e.Type));

                listener.DisableCatchAllNotification();
                camera.SetProperty(number, 6);
                // The property change came only through catch-all, so after disabling it just the
                // specification change is left.
                Assert.Equal(new[] { NotificationType.SpecificationChange }, Drain(listener).Select(e => e.Type));

                listener.DisableNotification(camera, number, true);
                listener.EnableNotification(camera, CameraEventId.ImageReady);
                listener.EnableNotification(SdkEventId.CameraOpened);
                listener.DisableNotification(camera, CameraEventId.ImageReady);
                camera.SetProperty(number, 7);
                camera.TriggerCapture();
                camera.WaitForImage(1000).Dispose();
                // Every subscription left was disabled, and CameraOpened has no camera opened to
                // report, so nothing arrives.
                Assert.Empty(Drain(listener));

                listener.EnableCatchAllNotifications();
                // Also ends the CameraOpened subscription from before, so the open below brings
                // nothing.
                listener.DisableAllNotifications();
                using (Camera ip = Camera.OpenIpCamera("127.0.0.1"))
                {
                }
                Assert.Empty(Drain(listener));
            }
        }

        [Fact]
        public void AListenerDroppedAfterTheSdkClosedIsFinalisedWithoutEndingTheProcess()
        {
            DropListener();
            try
            {
                // The listener's finaliser runs only after the SDK is closed.
                Sdk.Get.EnsureClosed();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            finally
            {
                // In finally, so the SDK is open again for other tests even if collection fails.
                Sdk.Get.EnsureOpen();
            }
        }
    }
}
