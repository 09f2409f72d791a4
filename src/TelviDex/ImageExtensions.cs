using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace TelviDex
{
    public static class ImageExtensions
    {
        /// <summary>
        /// Decodes the image file, scales it to width keeping the aspect ratio, and hands the BGRA
        /// pixels (4 bytes a pixel, row by row), the width and the height to onConverted.
        /// </summary>
        public static async Task ConvertToBmp(this Image image, string fileName, int width, Func<byte[], uint, uint, Task> onConverted)
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(fileName);

            using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read))
            {
                BitmapDecoder bitmapDecoder = await BitmapDecoder.CreateAsync(stream);
                BitmapTransform transformer = new BitmapTransform();
                transformer.ScaledWidth = (uint)width;
                transformer.ScaledHeight = (uint)(bitmapDecoder.PixelHeight * transformer.ScaledWidth / bitmapDecoder.PixelWidth);

                PixelDataProvider pixelData = await bitmapDecoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                    transformer, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

                await onConverted(pixelData.DetachPixelData(), transformer.ScaledWidth, transformer.ScaledHeight);
            }
        }
    }
}
