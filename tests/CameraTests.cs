using System.Linq;
using GARTARO.CameraSdk;
using Xunit;

namespace GARTARO.CameraSdk.Tests
{
    public class CameraTests
    {
        [Fact]
        public void CamerasAreListedAndOpenedOverUsbAndIpUntilClosed()
        {
            using (Camera usb = Camera.OpenUsbCamera())
            using (Camera ip = Camera.OpenIpCamera("127.0.0.1"))
            {
                Assert.True(usb.IsOpen());
                Assert.Equal(TetherConnection.USB3, usb.GetConnectionType());
                Assert.Equal(TetherConnection.TCPIP, ip.GetConnectionType());

                var cameras = Camera.GetAvailableCameras().ToList();
                // Exactly two cameras are expected, one per connection, so each Single below fails
                // if another camera of that kind is listed.
                Assert.Equal(2, cameras.Count);
                CameraDescriptor usbCamera = cameras.Single(c => c.Connection == TetherConnection.USB3);
                CameraDescriptor ipCamera = cameras.Single(c => c.Connection == TetherConnection.TCPIP);
                Assert.True(usbCamera.IsOpen && ipCamera.IsOpen);
                // A USB descriptor carries an empty address, and its text below has no ip-address
                // part, unlike the IP one.
                Assert.Equal("", usbCamera.IPv4);
                Assert.Equal("127.0.0.1", ipCamera.IPv4);
                Assert.Equal($"CameraDesc: name={usbCamera.Name} type=USB3 serial={usbCamera.SerialNum} is-open=yes", usbCamera.ToString());
                Assert.Equal($"CameraDesc: name={ipCamera.Name} type=TCPIP serial={ipCamera.SerialNum} ip-address=127.0.0.1 is-open=yes", ipCamera.ToString());

                usb.Close();
                Assert.False(usb.IsOpen());
                // After Close the object still exists, but calls on it throw kErrorCameraNotOpen.
                Assert.Equal(ErrorCode.kErrorCameraNotOpen, Assert.Throws<SdkException>(() => usb.GetConnectionType()).ErrorCode);
                Assert.False(Camera.GetAvailableCameras().Single(c => c.Connection == TetherConnection.USB3).IsOpen);

                // The serial read from the descriptor before Close still opens the same camera.
                using (Camera bySerial = Camera.OpenUsbCamera(usbCamera.SerialNum))
                {
                    Assert.Equal(TetherConnection.USB3, bySerial.GetConnectionType());
                }
            }
        }

        [Fact]
        public void OpeningAnUnknownCameraOrAddressIsRefused()
        {
            var unknownSerial = Assert.Throws<SdkException>(() => Camera.OpenUsbCamera("XX999"));
            Assert.Equal(ErrorCode.kErrorCameraNotFound, unknownSerial.ErrorCode);
            // The message names the rejected input.
            Assert.Contains("XX999", unknownSerial.ErrorMessage);

            var notAnAddress = Assert.Throws<SdkException>(() => Camera.OpenIpCamera("not an address"));
            Assert.Equal(ErrorCode.kErrorCameraInvalidIpAddress, notAnAddress.ErrorCode);
            Assert.Contains("not an address", notAnAddress.ErrorMessage);

            // A well-formed address with no camera gives kErrorCameraNotFound rather than
            // kErrorCameraInvalidIpAddress.
            var noCamera = Assert.Throws<SdkException>(() => Camera.OpenIpCamera("127.0.0.2"));
            Assert.Equal(ErrorCode.kErrorCameraNotFound, noCamera.ErrorCode);
        }
    }
}
