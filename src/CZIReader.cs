/*
 * Wraps one opened CZI image document and serves its geometry and pixel planes to the converter.
 * Opening goes through internalOpen, which replaces any previously open document and remembers the
 * file name so Reopen can load the same file again. The dimension properties and scene-extent
 * methods read the document's bounds and its full-resolution sub-blocks. getBmpSource and getTile
 * build a single-plane SubsetBounds and read pixels through an accessor, using rendering settings
 * and pixel formats from a ConversionParameters object. getTile also counts the tiles it returns
 * and closes and reopens the document after a fixed number of reads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zeiss.Micro.Imaging;
using Zeiss.Micro.Imaging.View;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace CZItoTIFFConverter
{
    class CZIReader
    {
        /// <summary>
        /// Tiles returned since the last reopen; getTile resets it to zero once it passes
        /// MaxReadQueueLenght.
        /// </summary>
        int tilesRead = 0;
        /// <summary>
        /// Running count of tiles returned over the reader's lifetime; it is incremented but never
        /// reset in this class.
        /// </summary>
        int totalTilesRead = 0;
        /// <summary>
        /// Number of tiles allowed between reopens; with the default of 10, the counter reaches 11
        /// on the eleventh tile, and that triggers Reopen.
        /// </summary>
        public int MaxReadQueueLenght = 10;
        /// <summary>
        /// Path of the last file that opened without an exception, used by Reopen.
        /// </summary>
        string internalFilename;
        ImageDocument imageDocument;

        public CZIReader()
        {
        }

        /// <summary>
        /// Opens the file immediately; the success flag from Open is discarded here.
        /// </summary>
        public CZIReader(string fileName)
        {
            Open(fileName);
        }

        public bool Open(string fileName)
        {
            return internalOpen(fileName);
        }
        bool internalOpen(string fileName)
        {
            bool success = false;
            // Any previous document is closed and disposed first, so one reader holds at most one
            // document.
            if (imageDocument != null)
            {
                imageDocument.Close();
                imageDocument.Dispose();
                imageDocument = null;
            }
            try
            {
                // Any exception from creating or opening the document becomes a false return;
                // internalFilename is assigned only after Open succeeds, so Reopen keeps using the
                // last file that opened.
                imageDocument = new ImageDocument();
                imageDocument.Open(fileName, true);
                var bounds = imageDocument.Size;
                internalFilename = fileName;
                
                success = true;
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }
        /// <summary>
        /// Closes the document and drops the reference, then forces a garbage collection and waits
        /// for pending finalizers before returning.
        /// </summary>
        public void Dispose()
        {
            imageDocument.Close();
            imageDocument = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        /// <summary>
        /// Runs the same close-and-collect sequence as Dispose, then opens internalFilename again
        /// through Open; getTile calls it periodically.
        /// </summary>
        public void Reopen()
        {
            imageDocument.Close();
            imageDocument = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Open(internalFilename);
        }

        public ImageDocument CZIimage { get { return imageDocument; } }


        public int Channels
        {
            get
            {
                // Each dimension property returns 0 when no document is held, otherwise the
                // matching size from the document's overall bounds.
                if (imageDocument == null) return 0;
                return imageDocument.Bounds.SizeC;
            }
        }
        public int SizeZ
        {
            get
            {
                if (imageDocument == null) return 0;
                return imageDocument.Bounds.SizeZ;
            }
        }

        public int Scenes
        {
            get
            {
                if (imageDocument == null) return 0;
                return imageDocument.Bounds.SizeS;
            }
        }
        public int Timepoints
        {
            get
            {
                if (imageDocument == null) return 0;
                return imageDocument.Bounds.SizeT;
            }

        }
        public int SizeX
        {
            get
            {
                if (imageDocument == null) return 0;
                return imageDocument.Bounds.SizeX;
            }
        }
        public int SizeY
        {
            get
            {
                if (imageDocument == null) return 0;
                return imageDocument.Bounds.SizeY;
            }
        }
        /// <summary>
        /// The scene extent covers only full-resolution sub-blocks (Scale 1): the span from the
        /// smallest start to the largest end.
        /// </summary>
        public int SceneSizeX(int scene)
        {
            if (imageDocument == null) return 0;
            // An out-of-range scene index returns 0 rather than throwing.
            if (scene < 0 || scene >= Scenes) return 0;

            int minPosX = int.MaxValue;
            int maxPosX = int.MinValue;
            var subblockStorage = imageDocument.SubBlocks;
            foreach (ImageSubBlock b in subblockStorage)
            {
                // Only Scale 1 sub-blocks of the requested scene count; for blocks at StartX 100
                // and 612, each 512 wide, the minimum start is 100 and the maximum end 1124,
                // giving 1024.
                if (b.Scale == 1 && b.Bounds.StartS == scene)
                {
                    minPosX = Math.Min(minPosX, b.Bounds.StartX);
                    maxPosX = Math.Max(maxPosX, b.Bounds.StartX + b.Bounds.SizeX);
                }
            }
            return (maxPosX - minPosX);
        }
        public int SceneSizeY(int scene)
        {
            if (imageDocument == null) return 0;
            if (scene < 0 || scene >= Scenes) return 0;

            int minPosY = int.MaxValue;
            int maxPosY = int.MinValue;
            var subblockStorage = imageDocument.SubBlocks;
            foreach (var b in subblockStorage)
            {
                if (b.Scale == 1 && b.Bounds.StartS == scene)
                {
                    minPosY = Math.Min(minPosY, b.Bounds.StartY);
                    maxPosY = Math.Max(maxPosY, b.Bounds.StartY + b.Bounds.SizeY);
                }
            }
            return (maxPosY - minPosY);
        }
        public int SceneStartX(int scene)
        {
            if (imageDocument == null) return 0;
            if (scene < 0 || scene >= Scenes) return 0;

            int minPosX = int.MaxValue;
            var subblockStorage = imageDocument.SubBlocks;
            foreach (var b in subblockStorage)
            {
                if (b.Scale == 1 && b.Bounds.StartS == scene)
                {
                    minPosX = Math.Min(minPosX, b.Bounds.StartX);
                }
            }
            // If no full-resolution sub-block belongs to the scene, the int.MaxValue start value
            // is returned unchanged.
            return minPosX;
        }
        public int SceneStartY(int scene)
        {
            if (imageDocument == null) return 0;
            if (scene < 0 || scene >= Scenes) return 0;

            int minPosY = int.MaxValue;
            var subblockStorage = imageDocument.SubBlocks;
            foreach (var b in subblockStorage)
            {
                if (b.Scale == 1 && b.Bounds.StartS == scene)
                {
                    minPosY = Math.Min(minPosY, b.Bounds.StartY);
                }
            }
            // As with SceneStartX, int.MaxValue comes back when no Scale 1 sub-block matches the
            // scene.
            return minPosY;
        }

        public BitmapSource getBmpSource(int xPos, int yPos, int xSize, int ySize, int channel, int zIndex, int tIndex, ConversionParameters convParams)
        {
            // Selects one channel, Z level and time point over the requested X/Y rectangle,
            // spanning every scene from 0 to Scenes - 1 so sub-blocks from any scene are included.
            SubsetBounds rectBounds = new SubsetBounds();
            rectBounds.StartX = xPos;
            rectBounds.StartY = yPos;
            rectBounds.StartC = channel;
            rectBounds.StartZ = zIndex;
            rectBounds.StartT = tIndex;
            rectBounds.SizeX = xSize;
            rectBounds.SizeY = ySize;
            rectBounds.SizeC = 1;
            rectBounds.SizeZ = 1;
            rectBounds.SizeT = 1;
            rectBounds.StartS = 0;
            rectBounds.SizeS = this.Scenes;

            var accessor = imageDocument.CreateAccessor(rectBounds);
            // Pixels are rendered with the source display setting and LevelScale taken from
            // convParams, so the result follows the display mapping prepared in
            // ConversionParameters.
            var bitmapSource = BitmapHelper.CreateBitmapSource(accessor, rectBounds, convParams.SrcCZIImageProps.SrcDisplaySetting, convParams.LevelScale);
            return bitmapSource;
        }
        /// <summary>
        /// Returns one tile as a GDI+ bitmap in convParams.TransferBitmapProps.BmpPixelFormat,
        /// either rendered through the display setting or copied as raw samples; it builds the same
        /// single-plane bounds as getBmpSource.
        /// </summary>
        public System.Drawing.Bitmap getTile(int xPos, int yPos, int xSize, int ySize, int channel, int zIndex, int tIndex, ConversionParameters convParams)
        {
            SubsetBounds rectBounds = new SubsetBounds();
            rectBounds.StartX = xPos;
            rectBounds.StartY = yPos;
            rectBounds.StartC = channel;
            rectBounds.StartZ = zIndex;
            rectBounds.StartT = tIndex;
            rectBounds.SizeX = xSize;
            rectBounds.SizeY = ySize;
            rectBounds.SizeC = 1;
            rectBounds.SizeZ = 1;
            rectBounds.SizeT = 1;
            rectBounds.StartS = 0;
            rectBounds.SizeS = this.Scenes;

            var accessor = imageDocument.CreateAccessor(rectBounds);

            System.Drawing.Bitmap bitmap = null;
            // The rendered path is taken whenever the display setting applies or components are
            // 8-bit; otherwise raw sample values are copied in the source pixel type.
            if (convParams.SrcCZIImageProps.ApplyDisplaySetting != DisplaySettingsFlags.Never || convParams.SrcCZIImageProps.ComponentBitcount == 8)
            {
                var bitmapGammaBrightness = BitmapHelper.CreateBitmapSource(accessor, rectBounds, convParams.SrcCZIImageProps.SrcDisplaySetting, convParams.LevelScale);
                bitmap = new System.Drawing.Bitmap(xSize, ySize, convParams.TransferBitmapProps.BmpPixelFormat);
                // For a 24bpp target the rendered pixels are copied straight into the locked
                // bitmap memory, using that bitmap's own stride and total size.
                if (convParams.TransferBitmapProps.BmpPixelFormat == PixelFormat.Format24bppRgb)
                {
                    System.Drawing.Imaging.BitmapData bitmapData =
                    bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    convParams.TransferBitmapProps.BmpPixelFormat);
                    bitmapGammaBrightness.CopyPixels(Int32Rect.Empty, bitmapData.Scan0,
                            bitmapData.Height * bitmapData.Stride, bitmapData.Stride);
                    bitmap.UnlockBits(bitmapData);
                }
                else
                {
                    // Other target formats receive their pixels through a temporary 24bpp bitmap,
                    // from which one byte per pixel is extracted.
                    System.Drawing.Bitmap tempBitmap = new System.Drawing.Bitmap(xSize, ySize, PixelFormat.Format24bppRgb);
                    System.Drawing.Imaging.BitmapData tempBitmapData =
                        tempBitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, tempBitmap.Size),
                            System.Drawing.Imaging.ImageLockMode.ReadWrite,
                            PixelFormat.Format24bppRgb);
                    bitmapGammaBrightness.CopyPixels(Int32Rect.Empty, tempBitmapData.Scan0,
                            tempBitmapData.Height * tempBitmapData.Stride, tempBitmapData.Stride);

                    
                    System.Drawing.Imaging.BitmapData destData;

                    destData = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                        System.Drawing.Imaging.ImageLockMode.WriteOnly, 

                        convParams.TransferBitmapProps.BmpPixelFormat);
                    // The temporary bitmap's memory is copied into a managed buffer so rows can be
                    // read in parallel; the destination is assembled in destbuf and written back
                    // in one block.
                    byte[] srcbuf = new byte[tempBitmapData.Height * tempBitmapData.Stride];
                    Marshal.Copy(tempBitmapData.Scan0, srcbuf, 0, srcbuf.Length);
                    byte[] destbuf = new byte[destData.Height * destData.Stride];
                    int destStride = destData.Stride;
                    int srcStride = tempBitmapData.Stride;
                    int rowWidth = destData.Width;
                    // Rows are independent, so each runs in parallel; column col takes the first
                    // byte of source pixel col (col 2 reads offset row * srcStride + 6), and only
                    // destData.Width bytes of each destination row are written.
                    Parallel.For(0, destData.Height,
                        row => {
                            for (int col = 0; col < rowWidth; col++)
                                destbuf[row * destStride + col] = srcbuf[row * srcStride + 3 * col];
                        });

                    // Copy the data from the byte array into BitmapData.Scan0.
                    Marshal.Copy(destbuf, 0, destData.Scan0, destbuf.Length);
                    tempBitmap.UnlockBits(tempBitmapData);
                    bitmap.UnlockBits(destData);
                    tempBitmap.Dispose();
                }
                bitmapGammaBrightness = null;
                accessor.Dispose();
            }
            else
            {
                bitmap = new System.Drawing.Bitmap(xSize, ySize, convParams.TransferBitmapProps.BmpPixelFormat);
                System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, xSize, ySize),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, convParams.TransferBitmapProps.BmpPixelFormat);
                // ImageRect places the read at the requested position in image coordinates, while
                // BufferRect addresses the whole destination from its origin.
                Int32Rect ImageRect = new Int32Rect(xPos, yPos, xSize, ySize);
                Int32Rect BufferRect = new Int32Rect(0, 0, xSize, ySize);

                // The locked bitmap's own stride is passed, since its rows are padded to four
                // bytes.
                accessor.CopyPixelsToBuffer(rectBounds, ImageRect,
                    bitmapData.Scan0, bitmapData.Height * bitmapData.Stride, bitmapData.Stride,
                    convParams.SrcCZIImageProps.SrcPixelType,
                    BufferRect, BufferRect, null, BoundsOrigin.Default);

                accessor.MakeSpace(3);
                accessor.Dispose();

                bitmap.UnlockBits(bitmapData);
                bitmapData = null;

            }

            // After every tile the counter is checked; once more than MaxReadQueueLenght tiles
            // have been read since the last reopen, the document is reopened and the thread pauses
            // for one second before the bitmap is returned.
            tilesRead++;
            totalTilesRead++;
            if (tilesRead > MaxReadQueueLenght)
            {
                tilesRead = 0;
                Reopen();
                Thread.Sleep(1000);
            }
            // The bitmap is newly created on every call and handed to the caller, which owns it
            // from here.
            return bitmap;
        }
    }

}
