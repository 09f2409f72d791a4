// Stand-in for the Windows Runtime imaging types (Windows.Graphics.Imaging) that TelviDex calls,
// handing on to SkiaSharp to decode and scale. Not the real platform.
using System;
using System.Threading.Tasks;
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Bgra8 = 87,
    }

    public enum BitmapAlphaMode
    {
        Straight = 1,
    }

    public enum ExifOrientationMode
    {
        IgnoreExifOrientation = 0,
    }

    public enum ColorManagementMode
    {
        DoNotColorManage = 0,
    }

    /// <summary>ScaledWidth and ScaledHeight of 0 keep the image's own size; scaling is nearest-neighbour.</summary>
    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
    }

    public sealed class PixelDataProvider
    {
        private readonly byte[] _pixels;

        internal PixelDataProvider(byte[] pixels)
        {
            _pixels = pixels;
        }

        public byte[] DetachPixelData()
        {
            return _pixels;
        }
    }

    public sealed class BitmapDecoder
    {
        public static Guid BmpDecoderId { get; } = new Guid("6b462062-7cbf-400d-9fdb-813dd10f2778");
        public static Guid JpegDecoderId { get; } = new Guid("9456a480-e88b-43ea-9e73-0b2d9b71b1ca");
        public static Guid GifDecoderId { get; } = new Guid("381dda3c-9ce9-4834-a23e-1f98f8fc52be");

        private readonly SKData _data;

        private BitmapDecoder(SKData data, SKCodec codec)
        {
            _data = data;
            PixelWidth = (uint)codec.Info.Width;
            PixelHeight = (uint)codec.Info.Height;
        }

        public uint PixelWidth { get; }
        public uint PixelHeight { get; }

        /// <summary>Fails unless the stream holds an image of the decoder's format.</summary>
        public static Task<BitmapDecoder> CreateAsync(Guid decoderId, IRandomAccessStream stream)
        {
            SKEncodedImageFormat format = decoderId == JpegDecoderId ? SKEncodedImageFormat.Jpeg
                : decoderId == GifDecoderId ? SKEncodedImageFormat.Gif : SKEncodedImageFormat.Bmp;
            return Decode(stream, format);
        }

        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return Decode(stream, null);
        }

        /// <summary>
        /// Reads the stream only if it is the FileRandomAccessStream from this stub's
        /// StorageFile.OpenAsync; any other stream fails the cast, though the platform decoder
        /// takes any IRandomAccessStream.
        /// </summary>
        private static Task<BitmapDecoder> Decode(IRandomAccessStream stream, SKEncodedImageFormat? format)
        {
            SKData data = SKData.Create(((FileRandomAccessStream)stream).Stream);
            using (SKCodec codec = data == null ? null : SKCodec.Create(data))
            {
                if (codec == null || (format != null && codec.EncodedFormat != format))
                {
                    throw new ArgumentException("The stream does not hold a " + (format?.ToString() ?? "known") + " image.");
                }
                return Task.FromResult(new BitmapDecoder(data, codec));
            }
        }

        /// <summary>The pixels as BGRA bytes, straight alpha, rows of ScaledWidth * 4 bytes.</summary>
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            // The pixel format, alpha mode, EXIF orientation and colour management arguments are
            // ignored: the result is always BGRA8 with straight alpha, whatever is asked for.
            int width = transform.ScaledWidth == 0 ? (int)PixelWidth : (int)transform.ScaledWidth;
            int height = transform.ScaledHeight == 0 ? (int)PixelHeight : (int)transform.ScaledHeight;
            SKImageInfo info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using (SKBitmap decoded = SKBitmap.Decode(_data, new SKImageInfo((int)PixelWidth, (int)PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul)))
            using (SKBitmap scaled = decoded.Resize(info, new SKSamplingOptions(SKFilterMode.Nearest)))
            {
                return Task.FromResult(new PixelDataProvider(scaled.Bytes));
            }
        }
    }
}
