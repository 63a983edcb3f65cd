using CameraCs = GARTARO.CameraSdk.CInterface.Camera;
using GARTARO.CameraSdk.CInterface;

namespace GARTARO.CameraSdk
{
    /// <summary>
    /// The live view settings of one camera, from Camera.GetLiveViewConfiguration. Each member
    /// reads or writes the camera's setting through the native library.
    /// </summary>
    /// <exception cref="SdkException">The call traps SDK exceptions. Use printSdkException() if you need to inspect the error code.</exception>
    public class LiveViewConfiguration
    {
        internal Camera mCamera;

        /// <summary>
        /// The part of the full image that live view shows.
        /// </summary>
        public ValueRect Crop
        {
            get
            {
                CsC_ValueRect cropRect = new CsC_ValueRect();
                SdkException.ThrowOnNonSuccess(CameraCs.CsC_GetLiveViewCrop(mCamera.mCameraId, cropRect));
                return Camera.ConvertFrom(cropRect);
            }
            set
            {
                CsC_ValueRect cropRect = new CsC_ValueRect();
                Camera.ConvertFromTo(value, cropRect);
                SdkException.ThrowOnNonSuccess(CameraCs.CsC_SetLiveViewCrop(mCamera.mCameraId, cropRect));
            }
        }

        /// <summary>
        /// The longest side, in pixels, that a live view frame should have.
        /// </summary>
        public uint PreferredMaxDimension
        {
            get
            {
                uint maxDim;
                SdkException.ThrowOnNonSuccess(CameraCs.CsC_GetLiveViewPreferredMaxDimension(mCamera.mCameraId, out maxDim));
                return maxDim;
            }
            set
            {
                SdkException.ThrowOnNonSuccess(CameraCs.CsC_SetLiveViewPreferredMaxDimension(mCamera.mCameraId, value));
            }
        }

        /// <summary>
        /// The size of the whole image that live view crops from.
        /// </summary>
        public ValueArea FullImageSize
        {
            get
            {
                uint width;
                uint height;
                SdkException.ThrowOnNonSuccess(CameraCs.CsC_GetLiveViewFullImageSize(mCamera.mCameraId, out width, out height));
                return new ValueArea { Width = (int)width, Height = (int)height };
            }
        }
    }
}
