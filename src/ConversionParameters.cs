/*
 * Collects the choices for one CZI-to-TIFF conversion: which scenes, channels, Z levels and time
 * points to export, whether scenes go to separate files, and how display settings are applied. The
 * constructor selects every index of the document and derives three linked property sets in order:
 * the source description from the document, the transfer bitmap format from that, and the TIFF
 * pixel type from the bitmap format. PrepareProps rebuilds the same chain for a specific plane.
 * ExportBoundsQueue turns the selection into a queue of single-plane bounds, and FilenameAppendix
 * with Pad builds the matching file-name suffix.
 */
using System;
using System.Collections.Generic;
using Zeiss.Micro.Imaging;
using Zeiss.Micro.Imaging.View;
using Zeiss.Micro.Metadata;

namespace CZItoTIFFConverter
{
    class ConversionParameters
    {
        bool prepared = false;
        /// <summary>
        /// Passed to bitmap rendering in CZIReader; no member in this class changes it from 1.
        /// </summary>
        double levelScale = 1;
        DisplaySettingsFlags applyDisplaySetting;
        public DisplaySettingsFlags ApplyDisplaySetting { get { return applyDisplaySetting; } set { applyDisplaySetting = value; } }
        public double LevelScale { get { return levelScale; } }
        int[] scenes;
        public int[] Scenes { get { return scenes; } 
            // Copies the given array; a length different from the current selection switches
            // SplitScenes on, so choosing a subset of scenes exports them as separate files, while
            // an array of the same length leaves SplitScenes as it was.
            set 
            { 
                if(value.Length != scenes.Length)
                    SplitScenes = true;
                scenes = null;
                scenes = new int[value.Length]; 
                for(int i = 0; i < scenes.Length; i++)
                    scenes[i] = value[i];
            } 
        }
        public bool SplitScenes = false;
        int[] channels;
        /// <summary>
        /// Starts true and is only ever set to false, when a channel array of a different length is
        /// assigned; FilenameAppendix uses it to tag a single selected channel.
        /// </summary>
        bool allChannels = true;
        public int[] Channels { get { return channels; } 
            set 
            {
                // The comparison is against the current selection, not the document size, so after
                // one shrink a later assignment of equal length does not change the flag.
                if(value.Length != channels.Length) 
                    allChannels = false;
                channels = null; 
                channels = new int[value.Length]; 
                for(int i = 0; i < channels.Length; i++)
                    channels[i] = value[i];
            } 
        }
        int[] zLevels;
        /// <summary>
        /// Follows the same rule as allChannels, for Z levels; allT does the same for time points.
        /// </summary>
        bool allZ = true;
        public int[] ZLevels { get { return zLevels; } 
            set
            { 
                if(value.Length != zLevels.Length) 
                    allZ = false;
                zLevels = null; 
                zLevels = new int[value.Length]; 
                for(int i = 0; i < zLevels.Length; i++)
                    zLevels[i] = value[i];
            } 
        }
        int[] tPoints;
        bool allT = true;
        public int[] TPoints { get { return tPoints; } 
            set 
            {
                if(value.Length != tPoints.Length) 
                    allT = false;
                tPoints = null; 
                tPoints = new int[value.Length]; 
                for(int i = 0; i < tPoints.Length; i++)
                    tPoints[i] = value[i];
            } 
        }
        /// <summary>
        /// Whole-document bounds captured by the constructor; the non-split export queue takes its
        /// scene count from here.
        /// </summary>
        SubsetBounds fullBounds;
        public CZIImageProps SrcCZIImageProps;
        public TiffImageProps DestTiffImageProps;
        public BitmapProps TransferBitmapProps;
        /// <summary>
        /// Describes the source data for one plane and prepares a cloned display setting that
        /// renders only that plane's channel.
        /// </summary>
        public class CZIImageProps
        {
            public DisplaySetting SrcDisplaySetting;
            public PixelType SrcPixelType;
            public int ComponentBitcount;
            public DisplaySettingsFlags ApplyDisplaySetting;

            public CZIImageProps(ImageDocument imageDocument, SubsetBounds bounds, DisplaySettingsFlags useDisplaySetting)
            {
                ApplyDisplaySetting = useDisplaySetting;
                SrcDisplaySetting = imageDocument.Metadata.DisplaySetting.Clone();
                // The pixel type is read from the sub-blocks inside the given bounds, so
                // PrepareProps can yield a different type per plane.
                SrcPixelType = imageDocument.SubBlocks.GetSubset(bounds).PixelType;
                // Types not listed in the switch keep 8 bits and the requested display mode.
                ComponentBitcount = 8;
                switch (SrcPixelType)
                {
                    case PixelType.Gray8:
                    case PixelType.Bgr24:
                    case PixelType.Bgra32:
                        ComponentBitcount = 8; break;
                    case PixelType.Gray16:
                    case PixelType.Bgr48:
                        ComponentBitcount = 16; break;
                    case PixelType.Gray32Float:
                    case PixelType.Bgr96Float:
                        // Float and complex types force Always, so getTile always renders them
                        // instead of copying raw samples.
                        ComponentBitcount = 32;
                        ApplyDisplaySetting = DisplaySettingsFlags.Always;
                        break;
                    case PixelType.Gray64ComplexFloat:
                    case PixelType.Bgr192ComplexFloat:
                        ComponentBitcount = 64;
                        ApplyDisplaySetting = DisplaySettingsFlags.Always;
                        break;

                    default: break;
                }
                // BrightfieldOnly applies the display setting to Bgr24 data only; every other
                // type keeps its original values, as with Never.
                if (ApplyDisplaySetting == DisplaySettingsFlags.BrightfieldOnly)
                    ApplyDisplaySetting = SrcPixelType == PixelType.Bgr24 ? DisplaySettingsFlags.Always : DisplaySettingsFlags.Never;

                // The data mapping is reset for Never and for FluorescenceOnly on Bgr24 data, so
                // FluorescenceOnly keeps the mapping only for non-Bgr24 types.
                if (ApplyDisplaySetting == DisplaySettingsFlags.Never ||
                    (ApplyDisplaySetting == DisplaySettingsFlags.FluorescenceOnly && SrcPixelType == PixelType.Bgr24))
                    SrcDisplaySetting.ResetDataMapping();
                // All channels are deselected and switched to palette colouring, then only
                // bounds.StartC is selected, so rendering shows one channel; StartC must be a
                // valid index into the display setting's channels.
                for (int channelIndex = 0; channelIndex < SrcDisplaySetting.Channels.Count; channelIndex++)
                {
                    SrcDisplaySetting.Channels[channelIndex].IsSelected = false;
                    SrcDisplaySetting.Channels[channelIndex].ColorMode = ChannelColorModes.UseColorPalette;
                }
                SrcDisplaySetting.Channels[bounds.StartC].IsSelected = true;
            }
        }
        /// <summary>
        /// Maps the transfer bitmap format to a TIFF pixel type; 32bppArgb is written as RGB24, and
        /// a format not listed leaves DestPixelType at its default value.
        /// </summary>
        public class TiffImageProps
        {
            public TiffWriter.TiffPixelType DestPixelType;

            public TiffImageProps(System.Drawing.Imaging.PixelFormat pixelFormat)
            {
                switch (pixelFormat)
                {
                    case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                        DestPixelType = TiffWriter.TiffPixelType.RGB24;
                    break;
                    case System.Drawing.Imaging.PixelFormat.Format48bppRgb:
                        DestPixelType = TiffWriter.TiffPixelType.RGB48;
                    break;
                    case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                        DestPixelType = TiffWriter.TiffPixelType.Grey8;
                    break;
                    case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                        DestPixelType = TiffWriter.TiffPixelType.Grey16;
                    break;
                }
            }
        }
        public class BitmapProps
        {
            public System.Drawing.Imaging.PixelFormat BmpPixelFormat;
            public int BytesPerPixel;
            public BitmapProps(PixelType sourcePixelType, DisplaySettingsFlags applyDisplaySetting)
            {
                // Raw formats are chosen only when no display mapping applies and the source is
                // not Bgr24: Bgra32 keeps four bytes, Bgr48 and Gray16 keep 16 bits per component,
                // and unlisted types fall back to 8bppIndexed.
                if (applyDisplaySetting == DisplaySettingsFlags.Never
                    && sourcePixelType != PixelType.Bgr24)
                {
                    switch (sourcePixelType)
                    {
                        case PixelType.Bgr24:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                            BytesPerPixel = 3;
                            break;
                        case PixelType.Bgra32:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
                            BytesPerPixel = 4;
                            break;
                        case PixelType.Gray8:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                            BytesPerPixel = 1;
                            break;
                        case PixelType.Bgr48:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format48bppRgb;
                            BytesPerPixel = 6;
                            break;
                        case PixelType.Gray16:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;
                            BytesPerPixel = 2;
                            break;
                        default:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                            BytesPerPixel = 1;
                            break;
                    }
                }
                else
                {
                    // With display mapping, or for Bgr24 data, every colour type becomes 24bpp RGB
                    // and every other type 8bppIndexed, matching the two rendered branches in
                    // getTile.
                    switch (sourcePixelType)
                    {
                        case PixelType.Bgr24:
                        case PixelType.Bgr48:
                        case PixelType.Bgr96Float:
                        case PixelType.Bgra32:
                        case PixelType.Bgr192ComplexFloat:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                            BytesPerPixel = 3;
                            break;
                        default:
                            BmpPixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                            BytesPerPixel = 1;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Selects every scene, channel, Z level and time point as 0 to Size - 1, and builds the
        /// property chain from the full document bounds, so the selected channel is
        /// fullBounds.StartC until PrepareProps is called.
        /// </summary>
        public ConversionParameters(ImageDocument srcImg, bool splitScenes = false, DisplaySettingsFlags useDisplaySetting = DisplaySettingsFlags.Never)
        {
            fullBounds = srcImg.Bounds;
            scenes = new int[fullBounds.SizeS];
            for (int i = 0; i < fullBounds.SizeS; i++)
                scenes[i] = i;
            if (splitScenes)
                SplitScenes = true;
            else
                SplitScenes = false;

            channels = new int[fullBounds.SizeC];
            for (int i = 0; i < fullBounds.SizeC; i++)
                channels[i] = i;

            zLevels = new int[fullBounds.SizeZ];
            for (int i = 0; i < fullBounds.SizeZ; i++)
                zLevels[i] = i;

            tPoints = new int[fullBounds.SizeT];
            for (int i = 0; i < fullBounds.SizeT; i++)
                tPoints[i] = i;

            ApplyDisplaySetting = useDisplaySetting;

            // Order matters: BitmapProps reads the possibly overridden ApplyDisplaySetting from
            // CZIImageProps, and TiffImageProps reads the bitmap format chosen by BitmapProps.
            SrcCZIImageProps = new CZIImageProps(srcImg, fullBounds, ApplyDisplaySetting);
            TransferBitmapProps = new BitmapProps(SrcCZIImageProps.SrcPixelType, SrcCZIImageProps.ApplyDisplaySetting);
            DestTiffImageProps = new TiffImageProps(TransferBitmapProps.BmpPixelFormat);

            prepared = true;
        }

        /// <summary>
        /// Rebuilds the property chain for the given plane so channel selection and pixel type
        /// follow it; the requested ApplyDisplaySetting is passed again, not any value
        /// CZIImageProps overrode earlier.
        /// </summary>
        public void PrepareProps(ImageDocument srcImg, SubsetBounds bounds)
        {
            SrcCZIImageProps = new CZIImageProps(srcImg, bounds, ApplyDisplaySetting);
            TransferBitmapProps = new BitmapProps(SrcCZIImageProps.SrcPixelType, SrcCZIImageProps.ApplyDisplaySetting);
            DestTiffImageProps = new TiffImageProps(TransferBitmapProps.BmpPixelFormat);

            prepared = true;
        }

        /// <summary>
        /// Expands the given bounds into one single-plane entry per T, C, S, Z combination, with T
        /// outermost and Z innermost; SizeT 2, SizeC 3, SizeS 1 and SizeZ 4 give 24 entries, and X
        /// and Y are left unset.
        /// </summary>
        public Queue<SubsetBounds> ExportBoundsQueue(SubsetBounds bounds)
        {
            Queue<SubsetBounds> result = new Queue<SubsetBounds>();
            for (int t = bounds.StartT; t < bounds.StartT + bounds.SizeT; t++)
            {
                for (int c = bounds.StartC; c < bounds.StartC + bounds.SizeC; c++)
                {
                    for (int s = bounds.StartS; s < bounds.StartS + bounds.SizeS; s++)
                    {
                        for (int z = bounds.StartZ; z < bounds.StartZ + bounds.SizeZ; z++)
                        {
                            SubsetBounds newBounds = new SubsetBounds();
                            newBounds.SizeS = 1;
                            newBounds.SizeT = 1;
                            newBounds.SizeC = 1;
                            newBounds.SizeZ = 1;
                            newBounds.StartS = s;
                            newBounds.StartT = t;
                            newBounds.StartC = c;
                            newBounds.StartZ = z;
                            result.Enqueue(newBounds);
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Builds the queue from the current selection arrays rather than from document bounds,
        /// with T outermost and Z innermost.
        /// </summary>
        public Queue<SubsetBounds> ExportBoundsQueue()
        {
            Queue<SubsetBounds> result = new Queue<SubsetBounds>();
            for (int t = 0; t < TPoints.Length; t++)
            {
                for (int c = 0; c < Channels.Length; c++)
                {
                    // With SplitScenes each selected scene gets its own entry; otherwise one entry
                    // covers scenes 0 to fullBounds.SizeS - 1, ignoring the Scenes selection.
                    if (SplitScenes)
                    {
                        for(int s = 0; s < Scenes.Length; s++)
                        {
                            for (int z = 0; z < ZLevels.Length; z++)
                            {
                                SubsetBounds newBounds = new SubsetBounds();
                                newBounds.SizeS = 1;
                                newBounds.SizeT = 1;
                                newBounds.SizeC = 1;
                                newBounds.SizeZ = 1;
                                newBounds.StartS = Scenes[s];
                                newBounds.StartT = TPoints[t];
                                newBounds.StartC = Channels[c];
                                newBounds.StartZ = ZLevels[z];
                                result.Enqueue(newBounds);
                            }
                        }
                    }
                    else
                    {
                         // With Channels [0, 1] and ZLevels [0, 1] for one time point, the entries
                         // come out as C0 Z0, C0 Z1, C1 Z0, C1 Z1.
                         for (int z = 0; z < ZLevels.Length; z++)
                            {
                                SubsetBounds newBounds = new SubsetBounds();
                                newBounds.SizeS = fullBounds.SizeS;
                                newBounds.SizeT = 1;
                                newBounds.SizeC = 1;
                                newBounds.SizeZ = 1;
                                newBounds.StartS = 0;
                                newBounds.StartT = TPoints[t];
                                newBounds.StartC = Channels[c];
                                newBounds.StartZ = ZLevels[z];
                                result.Enqueue(newBounds);
                            }
                        
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a suffix in scene, time, channel, Z order, tagging a dimension only when it has
        /// several selected values, a single non-zero value, or a narrowed selection; the scene tag
        /// also needs SplitScenes. With Scenes [0, 1], Channels [0, 1, 2], a single T and Z of 0
        /// and full selections, arguments S 1 and C 2 give _S1C2. When no tag applies the empty
        /// string comes back without an underscore.
        /// </summary>
        public string FilenameAppendix(int currentS, int currentT, int currentC, int currentZ)
        {
            string appendixScene = "";
            string appendixChannel = "";
            string appendixZ = "";
            string appendixT = "";
            if (SplitScenes)
            {
                if (Scenes.Length > 1 || Scenes[0] != 0)
                    appendixScene = "S" + Pad(currentS, Scenes);
            }
            if (Channels.Length > 1 || Channels[0] != 0 || (Channels.Length == 1 && !allChannels))
                appendixChannel = "C" + Pad(currentC, Channels);
            if (ZLevels.Length > 1 || ZLevels[0] != 0 || (ZLevels.Length == 1 && !allZ))
                appendixZ = "Z" + Pad(currentZ, ZLevels);
            if (TPoints.Length > 1 || TPoints[0] != 0 || (TPoints.Length == 1 && !allT))
                appendixT = "T" + Pad(currentT, TPoints);
            string result = appendixScene + appendixT + appendixChannel + appendixZ;
            if (result != "")
                return "_" + result;
            else
                return result;
        }
        /// <summary>
        /// Zero-pads index to the digit count of the largest value in arr, from 1 up to 6 digits;
        /// for arr [0, 5, 12] the width is 2 and index 3 becomes 03, and an empty array gives width
        /// 1.
        /// </summary>
        private string Pad(int index, int[] arr)
        {
            int maxVal = 0;
            for (int i = 0; i < arr.Length; i++)
                maxVal = Math.Max(maxVal, arr[i]);
            int padding = 1;
            if (maxVal >= 10) padding++;
            if (maxVal >= 100) padding++;
            if (maxVal >= 1000) padding++;
            if (maxVal >= 10000) padding++;
            if (maxVal >= 100000) padding++;
            return index.ToString("D" + padding.ToString());
        }
    }
}
