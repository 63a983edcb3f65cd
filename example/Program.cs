/*
 * Runs the library once from start to end: it opens the SDK with a log handler, prints its version
 * and the listed cameras, then on a USB camera subscribes to the first Float64 property, sets it
 * and waits for the notification, saves one captured image and reads one live view frame. The
 * calls keep an order: the SDK is opened before any camera call, and disposed only after the using
 * blocks have closed the camera and the listener.
 */
using System;
using System.IO;
using GARTARO.CameraSdk;

namespace GARTARO.CameraSdk.Example
{
    /// <summary>
    /// A short caller of the library: version, cameras, a property, a notification, a capture and
    /// a live view frame.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The handler is set first, so it is already in place when EnsureOpen runs.
            Sdk.Get.SetLoggingHandler((level, message) => Console.WriteLine("[SDK {0}] {1}", level, message));
            Sdk.Get.EnsureOpen();
            Console.WriteLine("SDK version {0}, built {1} with {2}", Sdk.Get.GetVersion(), Sdk.Get.GetBuildDate(), Sdk.Get.GetBuildCompiler());

            foreach (CameraDescriptor descriptor in Camera.GetAvailableCameras())
            {
                Console.WriteLine(descriptor);
            }

            using (Camera camera = Camera.OpenUsbCamera())
            using (Listener listener = new Listener())
            {
                // Stays 0 when no property has type Float64; the calls below then use id 0.
                uint propertyId = 0;
                foreach (uint id in camera.GetAllPropertyIds())
                {
                    PropertySpec spec = camera.GetPropertySpec(id);
                    // A Float64 property is picked because SetProperty below passes the double
                    // 1.5.
                    if (spec.Value.Type == PropertyType.Float64)
                    {
                        propertyId = id;
                        Console.Write(spec);
                        break;
                    }
                }

                listener.EnableNotification(camera, propertyId);
                camera.SetProperty(propertyId, 1.5);
                Console.WriteLine("Set property {0} to {1}", propertyId, camera.GetProperty(propertyId));
                // The result is nullable; when it is null, the ?. operators print empty fields
                // instead of throwing.
                NotificationEvent? notification = listener.WaitForNotification(1000);
                Console.WriteLine("Notification: {0} of property {1}", notification?.Type, notification?.PropertyId);

                camera.TriggerCapture();
                // The bytes are already copied into Data, so the file can be written before using
                // hands the native buffer back.
                using (IIQImageFile image = camera.WaitForImage(1000))
                {
                    string path = Path.Combine(Path.GetTempPath(), image.FileName);
                    File.WriteAllBytes(path, image.Data);
                    Console.WriteLine("Captured {0} ({1} bytes) to {2}", image.FileName, image.Size, path);
                }

                // Live view is switched on only around the single frame wait and switched off
                // again after it.
                camera.SetLiveViewEnable(true);
                using (LiveViewImage frame = camera.WaitForLiveView(1000))
                {
                    Console.WriteLine("Live view frame {0}x{1}, {2} bytes", frame.Width, frame.Height, frame.ImageSize);
                }
                camera.SetLiveViewEnable(false);
            }

            Sdk.Get.Dispose();
        }
    }
}
