/*
 * Writes a tiled TIFF through LibTiff.Net. The constructor opens the file and fixes image size,
 * sample layout, compression and tile size from the pixel type. AddTile converts one GDI+ bitmap
 * to the TIFF's channel order and writes it as one encoded tile, and Close flushes and closes the
 * file. TileQueue calls AddTile from its single consumer task.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;

namespace CZItoTIFFConverter
{
    class TiffWriter
    {
        private Tiff output;
        private bool isOpen = false;
        private int samplesPerPixel;
        private int bitsPerSample;
        private int tilesWritten = 0;
        public int MaxWriteQueueLenght = 20;

        /// <summary>
        /// RGB24 and Grey8 use 8 bits per sample, Grey16 and RGB48 use 16 bits.
        /// </summary>
        public enum TiffPixelType { RGB24, Grey8, Grey16, RGB48 };

        public TiffWriter(int xSize, int ySize, int tileWidth, int tileHeight, TiffPixelType pixelType, string fileName)
        {
            output = Tiff.Open(fileName, "w");
            output.SetField(TiffTag.IMAGEWIDTH, xSize);
            output.SetField(TiffTag.IMAGELENGTH, ySize);
                       
            // 8-bit types are JPEG-compressed at quality 75, while 16-bit types use lossless LZW.
            switch(pixelType)
            {
                case TiffPixelType.Grey8:
                    output.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    output.SetField(TiffTag.BITSPERSAMPLE, 8);
                    samplesPerPixel = 1;
                    bitsPerSample = 8;
                    output.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    output.SetField(TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.JPEG);
                    output.SetField(TiffTag.JPEGQUALITY, 75);
                    break;
                case TiffPixelType.Grey16:
                    output.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    output.SetField(TiffTag.BITSPERSAMPLE, 16);
                    samplesPerPixel = 1;
                    bitsPerSample = 16;
                    output.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    output.SetField(TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.LZW);
                    break;
                case TiffPixelType.RGB24:
                    output.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    output.SetField(TiffTag.BITSPERSAMPLE, 8);
                    samplesPerPixel = 3;
                    bitsPerSample = 8;
                    output.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    output.SetField(TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.JPEG);
                    output.SetField(TiffTag.JPEGQUALITY, 75);
                    break;
                case TiffPixelType.RGB48:
                    output.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    output.SetField(TiffTag.BITSPERSAMPLE, 16);
                    samplesPerPixel = 3;
                    bitsPerSample = 16;
                    output.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    output.SetField(TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.LZW);
                    break;
            }

            output.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
            output.SetField(TiffTag.XRESOLUTION, 88.0);
            output.SetField(TiffTag.YRESOLUTION, 88.0);
            output.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
            output.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            output.SetField(TiffTag.FILLORDER, FillOrder.LSB2MSB);
            // These must match the bitmaps passed to AddTile, since each bitmap is written as
            // exactly one tile.
            output.SetField(TiffTag.TILEWIDTH, tileWidth);
            output.SetField(TiffTag.TILELENGTH, tileHeight);

            isOpen = true;
        }

        /// <summary>
        /// xPos and yPos are pixel coordinates in the TIFF, not tile indices; any pixel inside a
        /// tile selects that tile.
        /// </summary>
        public void AddTile (Bitmap bmp, int xPos, int yPos)
        {
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                      ImageLockMode.ReadOnly, bmp.PixelFormat);

            // Copy the bits.
            // Make an array large enough to hold the bitmap data.
            byte[] buf = new byte[data.Height * data.Stride];
            // Works on a managed copy of the pixel bytes, so the channel swap below leaves the
            // bitmap itself unchanged.
            Marshal.Copy(data.Scan0, buf, 0, data.Height * data.Stride);



            // GDI+ stores colour pixels as blue, green, red, while the TIFF is tagged RGB, so the
            // first and third sample of each pixel are swapped.
            if (samplesPerPixel == 3) // need to convert BGR color space to RGB
            {
                if (bitsPerSample == 8) // bits per channel
                {
                    Parallel.For(0, data.Height*data.Height, i =>
                    {
                        // temp points at the middle (green) byte of pixel i; e.g. i = 2 gives temp
                        // = 7 and swaps bytes 6 and 8.
                        int temp = i * 3 + 1;
                        byte tempB = buf[temp - 1];
                        buf[temp - 1] = buf[temp + 1];
                        buf[temp + 1] = tempB;
                    }
                            );
                }
                else
                {
                    // For 16-bit samples the bytes are viewed as shorts so whole samples, not
                    // single bytes, are swapped, then copied back.
                    short[] tempbuf = new short[data.Height * data.Height * 3];
                    Buffer.BlockCopy(buf,0,tempbuf,0,buf.Length);
                    Parallel.For(0, data.Height * data.Height, i =>
                    {
                        int temp = i * 3 + 1;
                        short tempB = tempbuf[temp - 1];
                        tempbuf[temp - 1] = tempbuf[temp + 1];
                        tempbuf[temp + 1] = tempB;
                    }
                            );
                    Buffer.BlockCopy(tempbuf, 0, buf, 0, buf.Length);
                }
            }

            // ComputeTile maps a pixel to its tile index row by row: with width 5000 and
            // 2048-pixel tiles there are 3 tiles per row, so pixel (2048, 4096) gives 2 * 3 + 1 =
            // 7.
            int tile = output.ComputeTile(xPos, yPos, 0, 0);
            int written = output.WriteEncodedTile(tile, buf, data.Height * data.Stride);
            tilesWritten++;
            bmp.UnlockBits(data);
            data = null;

            // Flushes buffered data once more than MaxWriteQueueLenght tiles have been written
            // since the last flush, e.g. after every 21st tile with the default of 20.
            if (tilesWritten > MaxWriteQueueLenght)
            {
                output.FlushData();
                tilesWritten = 0;
            }
            buf = null;
         }

        /// <summary>
        /// No tile may be added after this call.
        /// </summary>
        public void Close()
        {
            output.FlushData();
            output.Flush();
            output.Close();
            isOpen = false;

        }

    }
}
