/*
 * Tests image capture on a USB camera: two triggers give two images that differ, whose names sort
 * in capture order and whose bytes fill a file of Size bytes. Waits return null on timeout, after
 * a wake-up call, and when receiving was off during the capture; a host storage capacity of 0
 * makes the trigger fail. A second test feeds ImageDataEnumerable a scripted callback to show that
 * enumeration stops after the chunk with no bytes remaining.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GARTARO.CameraSdk;
using GARTARO.CameraSdk.CameraExtensions;
using Xunit;
using static GARTARO.CameraSdk.CCameraSdk;

namespace GARTARO.CameraSdk.Tests
{
    public class CaptureTests
    {
        [Fact]
        public async Task CapturedImagesAreReceivedInOrderUntilStorageOrReceivingStopsThem()
        {
            using (Camera camera = Camera.OpenUsbCamera())
            {
                camera.TriggerCapture();
                camera.TriggerCapture();
                using (IIQImageFile first = camera.WaitForImage(1000))
                using (IIQImageFile second = camera.WaitForImage(1000))
                {
                    Assert.EndsWith(".IIQ", first.FileName);
                    // Ordinal order of the file names is expected to match capture order.
                    Assert.True(string.CompareOrdinal(first.FileName, second.FileName) < 0);
                    Assert.NotEqual(first.Data, second.Data);
                    string path = Path.Combine(Path.GetTempPath(), first.FileName);
                    File.WriteAllBytes(path, first.Data);
                    Assert.Equal(first.Size, (uint)new FileInfo(path).Length);
                    File.Delete(path);
                }

                // Both images have been taken, so a further wait ends with null.
                Assert.Null(camera.WaitForImage(200));
                // This wait, with timeout 0, ends only through the wake-up call; the loop repeats
                // that call every 50 ms until the task finishes, covering a call made before the
                // task began waiting.
                Task<IIQImageFile> waiting = Task.Run(() => camera.WaitForImage(0));
                while (await Task.WhenAny(waiting, Task.Delay(50)) != waiting)
                {
                    camera.WakeUpWaitingImageThreads();
                }
                Assert.Null(await waiting);

                // An image captured while receiving is off is not delivered after receiving is
                // switched back on.
                camera.EnableImageReceiving(false);
                camera.TriggerCapture();
                camera.EnableImageReceiving(true);
                Assert.Null(camera.WaitForImage(200));

                camera.SetHostStorageCapacity(0);
                var full = Assert.Throws<SdkException>(() => camera.TriggerCapture());
                // Capacity is set back before the asserts run, so it is restored even if they
                // fail.
                camera.SetHostStorageCapacity(1024);
                Assert.Equal(ErrorCode.kErrorCameraTriggerFailed, full.ErrorCode);
                Assert.Contains("full", full.ErrorMessage);
            }
        }

        [Fact]
        public void ImageDataIsEnumeratedUpToTheChunkWithNoBytesRemaining()
        {
            // The callback dequeues 2000, 1000, then 0, after which enumeration stops; the 500 is
            // never reached.
            var remaining = new Queue<uint>(new uint[] { 2000, 1000, 0, 500 });
            var asked = new List<Tuple<uint, uint>>();
            var chunks = new CameraExtensions.CameraExtensions.ImageDataEnumerable
            {
                TimeoutMs = 300,
                ChunkSize = 1000,
                NextChunkCallback = (timeout, chunkSize) =>
                {
                    asked.Add(Tuple.Create(timeout, chunkSize));
                    return new ImageDataChunk { Data = new byte[chunkSize], RemainingBytes = remaining.Dequeue() };
                }
            };

            Assert.Equal(new uint[] { 2000, 1000, 0 }, chunks.Select(c => c.RemainingBytes));
            // Each call receives TimeoutMs 300 and ChunkSize 1000 unchanged.
            Assert.All(asked, a => Assert.Equal(Tuple.Create(300u, 1000u), a));
            using (IEnumerator<ImageDataChunk> enumerator = chunks.GetEnumerator())
            {
                // The enumerator is expected to refuse Reset with IndexOutOfRangeException.
                Assert.Throws<IndexOutOfRangeException>(() => enumerator.Reset());
            }
        }
    }
}
