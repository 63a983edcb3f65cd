using System;
using System.Runtime.InteropServices;

namespace GARTARO.CameraSdk
{
    /// <summary>
    /// A captured image as the camera gave it, from Camera.WaitForImage. The bytes are copied out
    /// of the native buffer, which Dispose hands back.
    /// </summary>
    public class IIQImageFile : IDisposable
    {
        private Action mRelease;

        private bool disposed = false;

        private object disposeMutex = new object();

        internal IIQImageFile(string fileName, uint size, IntPtr imageData, Action release)
        {
            FileName = fileName;
            Size = size;
            Data = new byte[size];
            Marshal.Copy(imageData, Data, 0, (int)size);
            mRelease = release;
        }

        /// <summary>
        /// Hands the native buffer back if Dispose was never called.
        /// </summary>
        ~IIQImageFile()
        {
            Dispose(false);
        }

        /// <summary>
        /// The file name that the camera gave the image.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// The size of the image in bytes.
        /// </summary>
        public uint Size { get; }

        /// <summary>
        /// The bytes of the image file.
        /// </summary>
        public byte[] Data { get; }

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
