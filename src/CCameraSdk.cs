namespace GARTARO.CameraSdk
{
    /// <summary>
    /// Types that CSCameraSdk.cs imports with using static.
    /// </summary>
    public static class CCameraSdk
    {
        /// <summary>
        /// One chunk of image data, as CameraExtensions.ImageDataEnumerator yields it. The chunk
        /// whose RemainingBytes is 0 is the last one.
        /// </summary>
        public class ImageDataChunk
        {
            public byte[] Data { get; set; }
            public uint RemainingBytes { get; set; }
        }
    }
}
