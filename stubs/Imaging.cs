// Replacement for the imaging SDK's document classes (namespace Zeiss.Micro.Imaging), which no
// registry serves: a small reader of CZI (ZISRAW) files with uncompressed sub-blocks, with only
// the members that the program calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Zeiss.Micro.Metadata;

namespace Zeiss.Micro.Imaging
{
    public enum PixelType
    {
        Gray8 = 0,
        Gray16 = 1,
        Gray32Float = 2,
        Bgr24 = 3,
        Bgr48 = 4,
        Bgr96Float = 8,
        Bgra32 = 9,
        Gray64ComplexFloat = 10,
        Bgr192ComplexFloat = 11
    }

    public enum BoundsOrigin
    {
        Default
    }

    /// <summary>
    /// A range per dimension; a dimension whose Size is 0 does not restrict.
    /// </summary>
    public class SubsetBounds
    {
        public int StartX { get; set; }
        public int SizeX { get; set; }
        public int StartY { get; set; }
        public int SizeY { get; set; }
        public int StartC { get; set; }
        public int SizeC { get; set; }
        public int StartZ { get; set; }
        public int SizeZ { get; set; }
        public int StartT { get; set; }
        public int SizeT { get; set; }
        public int StartS { get; set; }
        public int SizeS { get; set; }

        internal bool Selects(SubsetBounds block)
        {
            return Within(StartC, SizeC, block.StartC) && Within(StartZ, SizeZ, block.StartZ)
                && Within(StartT, SizeT, block.StartT) && Within(StartS, SizeS, block.StartS);
        }

        private static bool Within(int start, int size, int index)
        {
            return size == 0 || (index >= start && index < start + size);
        }
    }

    public class ImageSubBlock
    {
        /// <summary>
        /// Position and indices in document coordinates.
        /// </summary>
        public SubsetBounds Bounds { get; internal set; }
        /// <summary>
        /// Stored size over size: 1 at full resolution, less for a pyramid copy.
        /// </summary>
        public double Scale { get; internal set; }
        internal PixelType PixelType;
        internal long FilePosition;
        internal int Compression;
        internal int EntrySize;
    }

    public class SubBlockCollection : IEnumerable<ImageSubBlock>
    {
        private readonly List<ImageSubBlock> blocks;

        internal SubBlockCollection(IEnumerable<ImageSubBlock> subBlocks)
        {
            blocks = subBlocks.ToList();
        }

        /// <summary>
        /// The sub-blocks whose C, Z, T and S indices lie in the bounds.
        /// </summary>
        public SubBlockCollection GetSubset(SubsetBounds bounds)
        {
            return new SubBlockCollection(blocks.Where(b => bounds.Selects(b.Bounds)));
        }

        public PixelType PixelType
        {
            get { return blocks.First().PixelType; }
        }

        public IEnumerator<ImageSubBlock> GetEnumerator()
        {
            return blocks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ImageMetadata
    {
        public DisplaySetting DisplaySetting { get; internal set; }
    }

    public class ImageDocument : IDisposable
    {
        private const int SegmentHeaderSize = 32;
        private FileStream stream;

        public FileInfo FileInfo { get; private set; }
        /// <summary>
        /// X and Y span the full-resolution sub-blocks from 0, 0; C, Z, T and S are index counts.
        /// </summary>
        public SubsetBounds Bounds { get; private set; }
        public SubsetBounds Size
        {
            get { return Bounds; }
        }
        public SubBlockCollection SubBlocks { get; private set; }
        public ImageMetadata Metadata { get; private set; }

        public void Open(string fileName, bool readOnly)
        {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                var reader = new BinaryReader(stream);
                ReadSegmentHeader(reader, 0, "ZISRAWFILE");
                stream.Seek(52, SeekOrigin.Current);
                long directoryPosition = reader.ReadInt64();
                long metadataPosition = reader.ReadInt64();
                ReadSegmentHeader(reader, directoryPosition, "ZISRAWDIRECTORY");
                int entryCount = reader.ReadInt32();
                stream.Seek(124, SeekOrigin.Current);
                var blocks = new List<ImageSubBlock>();
                for (int i = 0; i < entryCount; i++)
                {
                    blocks.Add(ReadEntry(reader));
                }
                var fullScale = blocks.Where(b => b.Scale == 1).ToList();
                int minX = fullScale.Min(b => b.Bounds.StartX);
                int minY = fullScale.Min(b => b.Bounds.StartY);
                foreach (ImageSubBlock block in blocks)
                {
                    block.Bounds.StartX -= minX;
                    block.Bounds.StartY -= minY;
                }
                Bounds = new SubsetBounds
                {
                    SizeX = fullScale.Max(b => b.Bounds.StartX + b.Bounds.SizeX),
                    SizeY = fullScale.Max(b => b.Bounds.StartY + b.Bounds.SizeY),
                    SizeC = blocks.Max(b => b.Bounds.StartC + b.Bounds.SizeC),
                    SizeZ = blocks.Max(b => b.Bounds.StartZ + b.Bounds.SizeZ),
                    SizeT = blocks.Max(b => b.Bounds.StartT + b.Bounds.SizeT),
                    SizeS = blocks.Max(b => b.Bounds.StartS + b.Bounds.SizeS)
                };
                SubBlocks = new SubBlockCollection(blocks);
                string xml = "";
                if (metadataPosition > 0)
                {
                    ReadSegmentHeader(reader, metadataPosition, "ZISRAWMETADATA");
                    int xmlSize = reader.ReadInt32();
                    stream.Seek(252, SeekOrigin.Current);
                    xml = Encoding.UTF8.GetString(reader.ReadBytes(xmlSize));
                }
                Metadata = new ImageMetadata { DisplaySetting = DisplaySetting.FromXml(xml, Bounds.SizeC) };
                FileInfo = new FileInfo(fileName);
            }
            catch (Exception)
            {
                Close();
                throw;
            }
        }

        public void Close()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public ImageAccessor CreateAccessor(SubsetBounds bounds)
        {
            return new ImageAccessor(this);
        }

        /// <summary>
        /// The raw pixels of the plane that the bounds select inside the given rectangle, rows
        /// without padding, 0 where no full-resolution sub-block lies.
        /// </summary>
        internal byte[] ReadPlane(SubsetBounds bounds, int x, int y, int width, int height, out PixelType pixelType)
        {
            SubBlockCollection plane = SubBlocks.GetSubset(bounds);
            pixelType = plane.PixelType;
            int bytesPerPixel = BytesPerPixel(pixelType);
            var result = new byte[width * height * bytesPerPixel];
            foreach (ImageSubBlock block in plane.Where(b => b.Scale == 1))
            {
                SubsetBounds b = block.Bounds;
                int left = Math.Max(x, b.StartX);
                int right = Math.Min(x + width, b.StartX + b.SizeX);
                int top = Math.Max(y, b.StartY);
                int bottom = Math.Min(y + height, b.StartY + b.SizeY);
                if (left >= right || top >= bottom)
                {
                    continue;
                }
                byte[] data = ReadData(block);
                for (int row = top; row < bottom; row++)
                {
                    Buffer.BlockCopy(data, ((row - b.StartY) * b.SizeX + left - b.StartX) * bytesPerPixel,
                        result, ((row - y) * width + left - x) * bytesPerPixel, (right - left) * bytesPerPixel);
                }
            }
            return result;
        }

        internal static int BytesPerPixel(PixelType pixelType)
        {
            switch (pixelType)
            {
                case PixelType.Gray8: return 1;
                case PixelType.Gray16: return 2;
                case PixelType.Bgr24: return 3;
                case PixelType.Gray32Float:
                case PixelType.Bgra32: return 4;
                case PixelType.Bgr48: return 6;
                case PixelType.Gray64ComplexFloat: return 8;
                case PixelType.Bgr96Float: return 12;
                default: return 24;
            }
        }

        private byte[] ReadData(ImageSubBlock block)
        {
            if (block.Compression != 0)
            {
                // This reader throws on any compressed sub-block, such as the JPEG XR data that
                // the CZI format allows, where the imaging SDK decodes them.
                throw new NotSupportedException("Compressed sub-blocks are not supported.");
            }
            var reader = new BinaryReader(stream);
            ReadSegmentHeader(reader, block.FilePosition, "ZISRAWSUBBLOCK");
            int metadataSize = reader.ReadInt32();
            reader.ReadInt32();
            long dataSize = reader.ReadInt64();
            stream.Position = block.FilePosition + SegmentHeaderSize + Math.Max(256, 16 + block.EntrySize) + metadataSize;
            return reader.ReadBytes((int)dataSize);
        }

        private void ReadSegmentHeader(BinaryReader reader, long position, string id)
        {
            stream.Position = position;
            string found = Encoding.ASCII.GetString(reader.ReadBytes(16)).TrimEnd('\0');
            if (found != id)
            {
                throw new InvalidDataException(string.Format("Expected segment {0} at {1}, found '{2}'.", id, position, found));
            }
            stream.Seek(16, SeekOrigin.Current);
        }

        private static ImageSubBlock ReadEntry(BinaryReader reader)
        {
            reader.ReadBytes(2);
            var block = new ImageSubBlock();
            block.PixelType = (PixelType)reader.ReadInt32();
            block.FilePosition = reader.ReadInt64();
            reader.ReadInt32();
            block.Compression = reader.ReadInt32();
            reader.ReadBytes(6);
            int dimensionCount = reader.ReadInt32();
            block.EntrySize = 32 + 20 * dimensionCount;
            var bounds = new SubsetBounds { SizeC = 1, SizeZ = 1, SizeT = 1, SizeS = 1 };
            block.Scale = 1;
            for (int i = 0; i < dimensionCount; i++)
            {
                string name = Encoding.ASCII.GetString(reader.ReadBytes(4)).TrimEnd('\0');
                int start = reader.ReadInt32();
                int size = reader.ReadInt32();
                reader.ReadSingle();
                int storedSize = reader.ReadInt32();
                switch (name)
                {
                    case "X": bounds.StartX = start; bounds.SizeX = size; block.Scale = (double)storedSize / size; break;
                    case "Y": bounds.StartY = start; bounds.SizeY = size; break;
                    case "C": bounds.StartC = start; bounds.SizeC = size; break;
                    case "Z": bounds.StartZ = start; bounds.SizeZ = size; break;
                    case "T": bounds.StartT = start; bounds.SizeT = size; break;
                    case "S": bounds.StartS = start; bounds.SizeS = size; break;
                }
            }
            block.Bounds = bounds;
            return block;
        }
    }

    public class ImageAccessor : IDisposable
    {
        internal ImageDocument Document { get; private set; }

        internal ImageAccessor(ImageDocument document)
        {
            Document = document;
        }

        /// <summary>
        /// Copies the raw pixels of the selected plane inside imageRect (document coordinates)
        /// into buffer rows of stride bytes.
        /// </summary>
        public void CopyPixelsToBuffer(SubsetBounds bounds, Int32Rect imageRect, IntPtr buffer, int bufferSize, int stride,
            PixelType pixelType, Int32Rect sourceRect, Int32Rect destinationRect, object options, BoundsOrigin origin)
        {
            PixelType planeType;
            byte[] plane = Document.ReadPlane(bounds, imageRect.X, imageRect.Y, imageRect.Width, imageRect.Height, out planeType);
            int rowBytes = imageRect.Width * ImageDocument.BytesPerPixel(pixelType);
            for (int row = 0; row < imageRect.Height && row * stride + rowBytes <= bufferSize; row++)
            {
                Marshal.Copy(plane, row * rowBytes, IntPtr.Add(buffer, row * stride), rowBytes);
            }
        }

        /// <summary>
        /// Nothing is cached between reads, so there is nothing to release.
        /// </summary>
        public void MakeSpace(int count)
        {
        }

        public void Dispose()
        {
            Document = null;
        }
    }
}
