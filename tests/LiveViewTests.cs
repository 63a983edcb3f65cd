/*
 * Checks live view on a USB camera through a configuration object taken from the camera and still
 * read and written after live view starts. The first test sets a top-left quarter crop and a
 * maximum dimension of 100. It then checks each frame's scale, aspect ratio, RGB24 layout and
 * metadata, and that moving the crop changes the pixels but not the size. The second test checks
 * three things: crops outside the full image are refused and leave the stored crop unchanged,
 * waiting while live view is off yields null, and the configuration throws once its camera is
 * closed.
 */
using GARTARO.CameraSdk;
using Xunit;

namespace GARTARO.CameraSdk.Tests
{
    public class LiveViewTests
    {
        [Fact]
        public void LiveViewFramesFollowTheCropAndTheMaximumDimension()
        {
            using (Camera camera = Camera.OpenUsbCamera())
            {
                LiveViewConfiguration configuration = camera.GetLiveViewConfiguration();
                ValueArea full = configuration.FullImageSize;
                // Top-left quarter by integer halving; a 640x480 image gives (0, 0, 320, 240).
                var leftTop = new ValueRect(0, 0, full.Width / 2, full.Height / 2);
                configuration.Crop = leftTop;
                configuration.PreferredMaxDimension = 100;
                Assert.Equal(leftTop, configuration.Crop);
                Assert.Equal(100u, configuration.PreferredMaxDimension);

                camera.SetLiveViewEnable(true);
                using (LiveViewImage frame = camera.WaitForLiveView(1000))
                {
                    Assert.Equal(100u, System.Math.Max(frame.Width, frame.Height));
                    // Expected height keeps the crop's aspect ratio with the width scaled to 100
                    // and integer truncation: a 320x240 crop gives 240 * 100 / 320 = 75.
                    Assert.Equal((uint)(leftTop.Size.Height * 100 / leftTop.Size.Width), frame.Height);
                    Assert.Equal(LiveViewBitmapFormat.RGB24, frame.Format);
                    Assert.Equal(frame.Width * frame.Height * frame.PixelSize, frame.ImageSize);
                    Assert.Equal((int)frame.ImageSize, frame.Data.Length);
                    Assert.Equal(leftTop, frame.SourceCrop);
                    Assert.Equal(leftTop, frame.RequestedCrop);
                    Assert.Equal(full, frame.FullImageSize);

                    // Changing the crop after enabling live view takes effect on the next frame;
                    // the bottom-right quarter has the same size, so only the pixels should
                    // differ.
                    configuration.Crop = new ValueRect(full.Width / 2, full.Height / 2, full.Width / 2, full.Height / 2);
                    using (LiveViewImage other = camera.WaitForLiveView(1000))
                    {
                        Assert.Equal(frame.ImageSize, other.ImageSize);
                        Assert.NotEqual(frame.Data, other.Data);
                    }
                }
                camera.SetLiveViewEnable(false);
            }
        }

        [Fact]
        public void LiveViewRefusesCropsOutsideTheImageAndGivesNothingWhileOff()
        {
            using (Camera camera = Camera.OpenUsbCamera())
            {
                LiveViewConfiguration configuration = camera.GetLiveViewConfiguration();
                ValueArea full = configuration.FullImageSize;
                ValueRect before = configuration.Crop;
                // Offsetting a full-size rectangle by one pixel puts its right edge one past the
                // image.
                var outside = Assert.Throws<SdkException>(() => configuration.Crop = new ValueRect(1, 0, full.Width, full.Height));
                Assert.Contains("does not lie inside", outside.ErrorMessage);
                Assert.Throws<SdkException>(() => configuration.Crop = new ValueRect(-1, 0, 10, 10));
                Assert.Equal(before, configuration.Crop);

                // Live view was never enabled here, so the wait ends with null rather than a
                // frame.
                Assert.Null(camera.WaitForLiveView(200));
                camera.Close();
                // The configuration outlives Close, and reading from it afterwards reports the
                // camera as not open.
                Assert.Equal(ErrorCode.kErrorCameraNotOpen, Assert.Throws<SdkException>(() => configuration.FullImageSize).ErrorCode);
            }
        }
    }
}
