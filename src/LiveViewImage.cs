using System;
using System.Runtime.InteropServices;

namespace GARTARO.CameraSdk
{
    /// <summary>
    /// One live view frame from Camera.WaitForLiveView. The pixels are copied out of the native
    /// buffer, which Dispose hands back.
    /// </summary>
    public class LiveViewImage : IDisposable
    {
        private Action mRelease;

        private bool disposed = false;

        private object disposeMutex = new object();

        internal LiveViewImage(uint imageSize, IntPtr imageData, uint width, uint height, ValueRect sourceCrop, ValueRect requestedCrop,
                               ValueArea fullImageSize, uint pixelSize, LiveViewBitmapFormat format, Action release)
        {
            ImageSize = imageSize;
            Data = new byte[imageSize];
            Marshal.Copy(imageData, Data, 0, (int)imageSize);
            Width = width;
            Height = height;
            SourceCrop = sourceCrop;
            RequestedCrop = requestedCrop;
            FullImageSize = fullImageSize;
            PixelSize = pixelSize;
            Format = format;
            mRelease = release;
        }

        /// <summary>
        /// Hands the native buffer back if Dispose was never called.
        /// </summary>
        ~LiveViewImage()
        {
            Dispose(false);
        }

        /// <summary>
        /// The size of the frame in bytes.
        /// </summary>
        public uint ImageSize { get; }

        /// <summary>
        /// The pixels of the frame, row by row, in Format.
        /// </summary>
        public byte[] Data { get; }

        public uint Width { get; }
        public uint Height { get; }

        /// <summary>
        /// The part of the full image that the frame shows.
        /// </summary>
        public ValueRect SourceCrop { get; }

        /// <summary>
        /// The crop that the live view configuration asked for.
        /// </summary>
        public ValueRect RequestedCrop { get; }

        public ValueArea FullImageSize { get; }

        /// <summary>
        /// Bytes per pixel.
        /// </summary>
        public uint PixelSize { get; }

        public LiveViewBitmapFormat Format { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (disposeMutex)
            {
                if (disposed)
                {
                    return;
                }

                mRelease();
                disposed = true;
            }
        }
    }
}
