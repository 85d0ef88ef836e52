using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Xunit;

// The start and its tests write to the console, which the tests capture.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CZItoTIFFConverter.Tests
{
    /// <summary>
    /// The samples (pixel values by the formulas of make_czi.py), fresh output folders, the
    /// start run with its console captured, and written TIFFs read back.
    /// </summary>
    static class TestFiles
    {
        public static string Sample(string kind)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", kind + ".czi");
        }

        public static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "czitest-" + Guid.NewGuid().ToString("N"));
        }

        public static int Run(out string output, params string[] args)
        {
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                output = captured.ToString();
            }
        }

        public class Image
        {
            public int Width;
            public int Height;
            public int Bits;
            public int Samples;
            public byte[] Tile;

            public int At(int x, int y, int sample = 0)
            {
                return Tile[((y * 2048) + x) * Samples + sample];
            }
        }

        /// <summary>
        /// The first 2048 x 2048 tile, which holds the whole of every sample's image.
        /// </summary>
        public static Image ReadTiff(string path)
        {
            using (Tiff tiff = Tiff.Open(path, "r"))
            {
                var image = new Image
                {
                    Width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(),
                    Height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt(),
                    Bits = tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt(),
                    Samples = tiff.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt()
                };
                image.Tile = new byte[tiff.TileSize()];
                tiff.ReadTile(image.Tile, 0, 0, 0, 0, 0);
                return image;
            }
        }

        /// <summary>
        /// JPEG is lossy, so written values are compared with a tolerance.
        /// </summary>
        public static void Near(int expected, int actual, int tolerance = 8)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }
    }
}
