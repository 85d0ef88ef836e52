// Plain stand-in for the imaging SDK's renderer (namespace Zeiss.Micro.Imaging.View): it maps
// each sample of a plane linearly from its channel's display range to 8 bits, with no colour
// palette, gamma or level scaling.
using System;
using Zeiss.Micro.Metadata;
using System.Windows.Media.Imaging;

namespace Zeiss.Micro.Imaging.View
{
    public static class BitmapHelper
    {
        /// <summary>
        /// An 8-bit BGR image of bounds.SizeX x bounds.SizeY; grey data gives B = G = R.
        /// </summary>
        public static BitmapSource CreateBitmapSource(ImageAccessor accessor, SubsetBounds bounds, DisplaySetting displaySetting, double levelScale)
        {
            if (levelScale != 1)
            {
                throw new NotSupportedException("Only level scale 1 is rendered.");
            }
            PixelType pixelType;
            byte[] plane = accessor.Document.ReadPlane(bounds, bounds.StartX, bounds.StartY, bounds.SizeX, bounds.SizeY, out pixelType);
            int components = pixelType == PixelType.Bgra32 ? 4 : pixelType.ToString().StartsWith("Bgr") ? 3 : 1;
            int componentSize = ImageDocument.BytesPerPixel(pixelType) / components;
            if (componentSize > 4)
            {
                throw new NotSupportedException("Complex pixel types are not rendered.");
            }
            // Float data has no fixed range; its display range is taken as a fraction of 1.
            double range = componentSize == 1 ? 255 : componentSize == 2 ? 65535 : 1;
            ChannelDisplaySetting channel = displaySetting.Channels[bounds.StartC];
            double low = channel.Low * range;
            double span = Math.Max((channel.High - channel.Low) * range, double.Epsilon);
            int pixelCount = bounds.SizeX * bounds.SizeY;
            var pixels = new byte[pixelCount * 3];
            for (int i = 0; i < pixelCount; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int offset = (i * components + (components == 1 ? 0 : k)) * componentSize;
                    double value = componentSize == 1 ? plane[offset]
                        : componentSize == 2 ? BitConverter.ToUInt16(plane, offset) : BitConverter.ToSingle(plane, offset);
                    pixels[i * 3 + k] = (byte)Math.Max(0, Math.Min(255, Math.Round((value - low) * 255 / span)));
                }
            }
            return new BitmapSource(bounds.SizeX, bounds.SizeY, pixels);
        }
    }
}

namespace System.Windows.Media.Imaging
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Stand-in for WPF's BitmapSource (PresentationCore, which Mono does not ship): holds
    /// 8-bit BGR pixels, rows without padding.
    /// </summary>
    public class BitmapSource
    {
        private readonly int width;
        private readonly int height;
        private readonly byte[] pixels;

        internal BitmapSource(int pixelWidth, int pixelHeight, byte[] bgrPixels)
        {
            width = pixelWidth;
            height = pixelHeight;
            pixels = bgrPixels;
        }

        /// <summary>
        /// Copies the rectangle, or the whole image for Int32Rect.Empty, into buffer rows of
        /// stride bytes.
        /// </summary>
        public void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            if (sourceRect.IsEmpty)
            {
                sourceRect = new Int32Rect(0, 0, width, height);
            }
            int rowBytes = sourceRect.Width * 3;
            if ((sourceRect.Height - 1) * stride + rowBytes > bufferSize)
            {
                throw new ArgumentException("The buffer is too small.", "bufferSize");
            }
            for (int row = 0; row < sourceRect.Height; row++)
            {
                Marshal.Copy(pixels, ((sourceRect.Y + row) * width + sourceRect.X) * 3, IntPtr.Add(buffer, row * stride), rowBytes);
            }
        }
    }
}
