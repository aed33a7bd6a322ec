// Stand-in for the Plugin.Media package: the camera takes a blank 8x8 white PNG.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum CameraDevice
    {
        Rear
    }

    public enum PhotoSize
    {
        Medium
    }

    public class StoreCameraMediaOptions
    {
        public bool? AllowCropping { get; set; }

        public int CompressionQuality { get; set; } = 100;

        public CameraDevice DefaultCamera { get; set; }

        public PhotoSize PhotoSize { get; set; }

        public bool SaveMetaData { get; set; } = true;
    }

    public class MediaFile
    {
        readonly byte[] data;

        public MediaFile(byte[] data) => this.data = data;

        public Stream GetStream() => new MemoryStream(data, false);
    }

    public interface IMedia
    {
        Task<bool> Initialize();

        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        /// <summary>An 8x8 white greyscale PNG.</summary>
        const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAAAAADhZOFXAAAADklEQVR42mP4DwUMlDEA98A/wa9cD80AAAAASUVORK5CYII=";

        public static bool IsSupported => true;

        public static IMedia Current { get; set; } = new Camera();

        class Camera : IMedia
        {
            public Task<bool> Initialize() => Task.FromResult(true);

            /// <summary>
            /// Ignores the options and opens no camera: each call gives the same fixed image, where
            /// the plugin returns the photo taken, or null when cancelled.
            /// </summary>
            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) =>
                Task.FromResult(new MediaFile(System.Convert.FromBase64String(BlankPng)));
        }
    }
}
