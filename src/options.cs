/*
 * Holds the settings of one CZI-to-TIFF conversion job, which can come from command-line verbs
 * (through the CommandLine attributes) or from XML job files (through the XmlSerializer
 * attributes). Options chooses between the XML and CL verbs. CheckOptions validates a
 * CZItoTIFFOptions job, may change it, and returns an empty string when it passes. Deserialize
 * turns an XML file into a single Job, a JobList or an error string. TIFFMultiPageList.Expand
 * turns a requested page list into the final page sequence, together with a list of per-page
 * chaining properties that lines up with it index by index.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using CommandLine;
using CommandLine.Text;

namespace CZItoTIFFConverter
{
    /// <summary>
    /// Each value equals its factor, so casting to int gives the z of a 1:z downscale as described
    /// in the Zoom help text.
    /// </summary>
    public enum Divisor
    {
        x1 = 1,
        x2 = 2,
        x4 = 4,
        x8 = 8,
        x16 = 16,
        x32 = 32,
        x64 = 64,
        x128 = 128,
        x256 = 256
    }

    /// <summary>
    /// The scale members carry the same numbers as Divisor, and Expand divides image sizes by them.
    /// The three markers are numbered above 256, so they never collide with a scale and compare
    /// greater than every scale.
    /// </summary>
    public enum SubImageType
    {
        x1 = 1,
        x2 = 2,
        x4 = 4,
        x8 = 8,
        x16 = 16,
        x32 = 32,
        x64 = 64,
        x128 = 128,
        x256 = 256,
        /// <summary>
        /// Inside a page list this asks Expand to add further halved levels after the preceding
        /// scale page; it is never kept in the expanded list.
        /// </summary>
        Continue = 256 + 1,
        Label = 256 + 2,
        SlidePreview = 256 + 3,
    }

    public enum ImageAtachments
    {
        Label,
        SlidePreview
    }

    /// <summary>
    /// Chooses how Expand links pyramid levels. None leaves every page standalone, Nested hangs
    /// each level under the one before it, and Bulk hangs every later level of a run under the
    /// run's first page.
    /// </summary>
    public enum PyramidChain
    {
        None,
        Bulk,
        Nested
    }

    public class BaseOptions
    {
        /// <summary>
        /// The parser fills this in; XmlIgnore keeps it out of serialized jobs.
        /// </summary>
        [ParserState]
        [XmlIgnoreAttribute]
        public IParserState LastParsingState { get; set; }

        [HelpOption]
        public string GetUsage()
        {
            string UsageString = " " + System.Environment.NewLine;
            UsageString += HelpText.AutoBuild(this);
            if (LastParsingState != null && LastParsingState.Errors.Count > 0)
            {
                HelpText helpText = new HelpText();
                string errors = helpText.RenderParsingErrorsText(this, 2); // indent with two spaces
                if (!string.IsNullOrEmpty(errors))
                {
                    helpText.AddPreOptionsLine(System.Environment.NewLine + "ERROR(S):");
                    helpText.AddPreOptionsLine(errors);
                }
                UsageString += System.Environment.NewLine;
                UsageString += helpText.ToString();
                UsageString += System.Environment.NewLine;
                UsageString += "Additionally, please check output folder name for trailing '\\' at the end. ";
                UsageString += System.Environment.NewLine;
                UsageString += "If present, remove trailing '\\' from output folder name. ";
            }
 
            return UsageString;
        }
    }

    /// <summary>
    /// Arguments of the XML verb. The -i and -o values only take effect when the XML file holds a
    /// single job.
    /// </summary>
    public sealed class XMLOptions : BaseOptions
    {
        [Option('x', "XMLFile", Required = true,
        HelpText = "XML file with converter job description(s) . See documentation for XML samples.")]
        public string XMLFile { get; set; }

        [Option('i', "input", 
        HelpText = "Input CZI image file to be converted. Ignored if XML contains a job list. Overrides file name from single job XML.")]
        public string InputFile { get; set; }

        [Option('o', "output", 
        HelpText = "Output FOLDER name for converted files. Ignored if XML contains a job list. Overrides folder name from single job XML")]
        public string OutputFolder { get; set; }
    } 

    /// <summary>
    /// XmlRoot gives a directly serialized job the root element Job, the same name
    /// Options.Deserialize tries first.
    /// </summary>
    [XmlRoot("Job")]
    public class CZItoTIFFOptions : BaseOptions
    {
        /// <summary>
        /// Expand sets numSubIFDs to the number of later pages chained beneath this page, and sets
        /// isDownscaled on each page that is chained beneath an earlier one.
        /// </summary>
        internal class TIFFSubPageProperties
        {
            public int    numSubIFDs;
            public bool   isDownscaled;
        }

        /// <summary>
        /// After Expand, PageProperties[i] describes Pages[i], and Chain records the chaining mode
        /// used.
        /// </summary>
        internal class TIFFMultiPageList : MultiPageList
        {
            public PyramidChain Chain;
            public List<TIFFSubPageProperties> PageProperties;

            public TIFFMultiPageList() { PageProperties = new List<TIFFSubPageProperties>(); }
            /// <summary>
            /// Shares the other list's Pages object. Expand only reads that list and then assigns a
            /// new one, so Expand never alters the other list.
            /// </summary>
            public TIFFMultiPageList(MultiPageList other) { Pages = other.Pages; PageProperties = new List<TIFFSubPageProperties>(); }

            /// <summary>
            /// Doubles the scale, so x4 gives x8. x256 maps to itself, and the three markers fall
            /// through to the initial x1.
            /// </summary>
            private SubImageType getNextSize(SubImageType currentSize)
            {
                SubImageType nextSize = SubImageType.x1;
                switch (currentSize)
                {
                    case SubImageType.x1: nextSize = SubImageType.x2; break;
                    case SubImageType.x2: nextSize = SubImageType.x4; break;
                    case SubImageType.x4: nextSize = SubImageType.x8; break;
                    case SubImageType.x8: nextSize = SubImageType.x16; break;
                    case SubImageType.x16: nextSize = SubImageType.x32; break;
                    case SubImageType.x32: nextSize = SubImageType.x64; break;
                    case SubImageType.x64: nextSize = SubImageType.x128; break;
                    case SubImageType.x128: nextSize = SubImageType.x256; break;
                    case SubImageType.x256: nextSize = SubImageType.x256; break;

                }
                return nextSize;
            }


            /// <summary>
            /// Rewrites Pages in two passes and fills PageProperties alongside it. The indexes line
            /// up only when PageProperties starts empty, as it does after either constructor, so
            /// calling Expand a second time appends stale entries.
            /// </summary>
            public void Expand(int OriginalImageWidth, int OriginalImageHeight, int TileWidth, int TileHeight, PyramidChain ChainType)
            {
                Chain = ChainType;

                TIFFSubPageProperties newProperties = null;

                //List of subpagesizes for building unified TIFF structures
                if (PageProperties == null)
                    PageProperties = new List<TIFFSubPageProperties>();

                // An empty list leaves PageProperties empty, although Chain has already been
                // recorded.
                if (Pages.Count == 0) 
                {
                    return;
                }
                
                // A single page is kept exactly as it is, with one standalone property entry and
                // no expansion or chaining.
                if (Pages.Count == 1)
                {
                    newProperties = new TIFFSubPageProperties();
                    newProperties.isDownscaled = false;
                    newProperties.numSubIFDs = 0;
                    PageProperties.Add(newProperties);
                    return;
                }

                // testForFullScale is set after each real scale page and cleared by the next
                // Continue, so a Continue only expands when a scale page came before it. fullscale
                // remembers that page.
                MultiPageList newList = new MultiPageList();
                bool testForFullScale = false;
                SubImageType fullscale = SubImageType.x1;


                for (int i = 0; i < Pages.Count; i++)
                {
                    // Label and slide-preview pages are copied through unchanged and never start
                    // an expansion.
                    if (Pages[i] == SubImageType.Label || Pages[i] == SubImageType.SlidePreview)
                    {
                        newList.Pages.Add(Pages[i]);
                        newProperties = new TIFFSubPageProperties();
                        newProperties.isDownscaled = false;
                        newProperties.numSubIFDs = 0;
                        PageProperties.Add(newProperties);
                        continue;
                    }

                    // A Continue that does not follow a scale page is dropped without adding
                    // anything.
                    if (Pages[i] == SubImageType.Continue)
                    {
                        if (testForFullScale)
                        {
                            // Example: a 10000×8000 image with 2048 tiles after x1 gives w=10000
                            // and h=8000, so x2 is added. The sizes then become 5000×4000, so x4
                            // is added. At 2500×2000 the height is no longer above 2048, so the
                            // loop stops.
                            int w  = OriginalImageWidth / (int)fullscale;
                            int h = OriginalImageHeight / (int)fullscale;
                            // The loop stops once either dimension fits in a tile, or once x256
                            // has been added. w and h are recomputed from the level just added,
                            // before the test runs again.
                            for (SubImageType fillPyramid = fullscale; w > TileWidth  && h > TileHeight && fillPyramid != SubImageType.x256; 
                                w = OriginalImageWidth / (int)fillPyramid, h = OriginalImageHeight / (int)fillPyramid)
                            {
                                fillPyramid = getNextSize(fillPyramid);
                                newList.Pages.Add(fillPyramid);
                                newProperties = new TIFFSubPageProperties();
                                newProperties.isDownscaled = false;
                                newProperties.numSubIFDs = 0;
                                PageProperties.Add(newProperties);
                            }
                            testForFullScale = false;
                        }
                        continue;
                    }

                    // A plain scale page is copied through and becomes the base for a following
                    // Continue.
                    newList.Pages.Add(Pages[i]);
                    newProperties = new TIFFSubPageProperties();
                    newProperties.isDownscaled = false;
                    newProperties.numSubIFDs = 0;
                    PageProperties.Add(newProperties);

                    testForFullScale = true;
                    fullscale = Pages[i];
                }
                // From here on Pages and PageProperties have the same length and order.
                Pages = newList.Pages;


                switch (Chain)
                {
                    case PyramidChain.None:
                        return;

                    case PyramidChain.Nested:
                        // In Nested mode each scale page that is smaller than the page before it,
                        // meaning its enum number is higher, is chained one level under that page.
                        // A chained page can itself hold the next level, which forms a chain one
                        // level deep at each step.
                        if (Pages.Count > 2) 
                        {
                            for (int i = 1; i < Pages.Count; i++)
                            {
                                SubImageType previous = Pages[i-1];
                                SubImageType actual = Pages[i];
                                // An attachment closes the chain: the page before it gets no
                                // SubIFD and the attachment itself is never marked downscaled.
                                if (actual == SubImageType.Label || actual == SubImageType.SlidePreview)
                                {
                                    PageProperties[i-1].numSubIFDs = 0;
                                    PageProperties[i].isDownscaled = false;
                                    continue;
                                }
                                // The comparison uses the enum numbers, so x1 followed by x2
                                // chains, while x4 followed by x2 does not. An attachment as the
                                // earlier page never receives a sub-image.
                                if (previous != SubImageType.Label && previous != SubImageType.SlidePreview)
                                {
                                    if (previous < actual)
                                    {
                                        PageProperties[i-1].numSubIFDs = 1;
                                        PageProperties[i].isDownscaled = true;
                                    }
                                }
                            }
                            break;
                        }

                        // With exactly two pages the same rule is applied once, to the pair. A
                        // Continue that added nothing can leave fewer, and then nothing is chained.
                        if (Pages.Count < 2)
                            break;
                        // Pages[1] is only chained when both pages are scales and the enum number
                        // rises from Pages[0] to Pages[1].
                        SubImageType big = Pages[1];
                        SubImageType small = Pages[0];
                        if (big != SubImageType.Label && big != SubImageType.SlidePreview && small != SubImageType.Label && small != SubImageType.SlidePreview)
                            if (small < big)
                            {
                                PageProperties[0].numSubIFDs = 1;
                                PageProperties[1].isDownscaled = true;
                            }
                        break;

                    case PyramidChain.Bulk:

                        // main is the index of the first scale page in the current run, or -1 when
                        // there is no open run.
                        int main = -1;

                        // Each later scale page in a run adds one to main's count and is marked
                        // downscaled, whatever its size. An attachment ends the run. Example:
                        // [x1,x2,x4,Label] gives numSubIFDs=2 on x1 and marks x2 and x4 as
                        // downscaled.
                        for (int i = 0; i < Pages.Count; i++)
                        {
                            SubImageType actual = Pages[i];
                            if (actual != SubImageType.Label && actual != SubImageType.SlidePreview)
                            {
                                if (main != -1)
                                {
                                    PageProperties[main].numSubIFDs++;
                                    PageProperties[i].isDownscaled = true;
                                }
                                else
                                {
                                    main = i;
                                }
                            }
                            else
                                main = -1;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The page list requested by a job.
        /// </summary>
        public class MultiPageList
        {
            /// <summary>
            /// Serialized as repeated Page elements holding enum names, for example Page x2
            /// followed by Page Continue.
            /// </summary>
            [XmlElement(ElementName = "Page")]
            public List<SubImageType> Pages { get; set; }

            public MultiPageList() 
            { 
                // Starting with an empty list keeps Pages non-null even when the job names no
                // pages.
                Pages = new List<SubImageType>();
            }
        }

        /// <summary>
        /// Tile dimensions default to 2048 through the field initializers, which bypass the
        /// rounding in the setters.
        /// </summary>
        public class TileSpec
        {
            private int width = 2048;

            public int Width
            {
                get { return width; }
                set
                {
                    // Values of 256 and above are rounded down to a multiple of 16, so 1000
                    // becomes 992. Anything smaller, including negative values, becomes 256. The
                    // XmlSerializer assigns through these setters, so values read from XML are
                    // rounded the same way.
                    if (value >= 256)
                        width = value - value % 16;
                    else
                        width = 256;
                }
            }

            private int height = 2048;
            public int Height
            {
                get { return height; }
                set
                {
                    if (value >= 256)
                        height = value - value % 16;
                    else
                        height = 256;
                }
            }
        }


        /// <summary>
        /// Each setting carries both a command-line Option and an XmlElement name, so the CL verb
        /// and XML jobs fill the same properties.
        /// </summary>
        [Option('i', "Input", Required = true, HelpText = "Input CZI image file to be converted.")]
        [XmlElement(ElementName = "InputFile", IsNullable = true)]
        public string InputFile { get; set; }

        [Option('t', "TargetFolder", Required = true, HelpText = "Output FOLDER for converted files.")]
        [XmlElement(ElementName = "OutputFolder", IsNullable = true)]
        public string OutputFolder { get; set; }

        [Option('n', "NoJPEG", DefaultValue = false, HelpText = "Use LZW (lossless) cpompression instead of JPEG (lossy) compression.")]
        [XmlElement(ElementName = "NoJpeg")]
        public bool NoJPEG { get; set; }

        [Option('l', "LZW", DefaultValue = false, HelpText = "Overide option 'n' and enforce LZW (lossless) compression on fluorescence images.")]
        [XmlElement(ElementName = "LZW_FL")]
        public bool UseLZW { get; set; }

        [Option('o', "Original", DefaultValue = false, HelpText = "Applies only to FLUORESCENCE / grayscale images: use original pixel values and do not apply Display Setting. If not set output will be 8 bit.")]
        [XmlElement(ElementName = "Original_FL")]
        public bool OriginalFL { get; set; }

        [Option('c', "ColorLUT", DefaultValue = false, HelpText = "Applies only to BRIGHTFIELD /RGB images: use DisplaySetting. Will result in 24 bit RGB regardless of input's valid bit-depth.")]
        [XmlElement(ElementName = "Apply_LUT_BF")]
        public bool ApplyDisplaySettingBF { get; set; }

        [Option('b', "BigTIFF", DefaultValue = false, HelpText = "Create a BigTIFF image.")]
        [XmlElement(ElementName = "BigTIFF")]
        public bool BigTIFF { get; set; }

        [Option('s', "SplitScenes", DefaultValue = false, HelpText = "Split scenes into individual images.")]
        [XmlElement(ElementName = "Split_Scenes")]
        public bool SplitScenes { get; set; }

        [Option('p', "Pyramid", DefaultValue = false, HelpText = "Create a pyramid.")]
        [XmlElement(ElementName = "Pyramid")]
        public bool Pyramid { get; set; }

        [Option('a', "Attachments", DefaultValue = false, HelpText = "Attach label & slide preview to pyramid when available. Required option 'p'.")]
        [XmlElement(ElementName = "Attachments")]
        public bool Attachments { get; set; }

        /// <summary>
        /// The backing fields below hold the same defaults as DefaultValue, so an XML job that
        /// omits an element gets the same value the command line would give.
        /// </summary>
        [Option('q', "Quality", DefaultValue = 75, HelpText = "JPEG compression quality (only used in combination with option 'j').")]
        [XmlElement(ElementName = "Jpeg_Quality")]
        public int Quality
        {
            get { return quality; }
            set { quality = value; }
        }
        private int quality = 75;

        [Option('w', "Writers", DefaultValue = 2, HelpText = "Number of parallel writer processes. Limited by number of physical cores.")]
        [XmlElement(ElementName = "Parallel_Writers")]
        public int Writers 
        {
            get { return writers; }
            set { writers = value; }
        }
        private int writers = 2;

        [Option('z', "Zoom", DefaultValue = Divisor.x1, HelpText = "Zoom factor z for downscale 1:z. Accepts  (x1, x2, x4, x8 ... x256)")]
        [XmlElement(ElementName = "Downscale_Factor")]
        public Divisor Zoom 
        { 
            get { return zoom; } 
            set { zoom = value; }
        }
        private Divisor zoom = Divisor.x1;

        [Option('f', "Fluorophores", DefaultValue = false, HelpText = "Use channel name instead of index for image name.")]
        [XmlElement(ElementName = "Channel_Names")]
        public bool ChannelNames { get; set; }

        [Option('S', "SceneNames", DefaultValue = false, HelpText = "Use scene name instead of index for image name. If set, overrides 's' option. Ignores default scene names.")]
        [XmlElement(ElementName = "Scene_Names")]
        public bool SceneNames { get; set; }

        /// <summary>
        /// Left as the empty list set in the constructor unless a Pages element or a copy supplies
        /// one.
        /// </summary>
        [XmlElement(ElementName = "Pages")]
        public MultiPageList PageList
        {
            get { return imagePages; }
            set { imagePages = value; }
        }
        private MultiPageList imagePages;

       
        [XmlElement(ElementName = "PyramidChaining")]
        public PyramidChain PyramidChaining { get; set; }

        /// <summary>
        /// Has no XmlElement attribute, so it is serialized under its property name with Width and
        /// Height children.
        /// </summary>
        public TileSpec TileSize
        {
            get { return tileSize; }
            set { tileSize = value; }
        }
        private TileSpec tileSize;

        /// <summary>
        /// UseJPEG and ApplyDisplaySettingFL invert the stored flags NoJPEG and OriginalFL.
        /// XmlIgnore keeps them out of XML so only the stored flags are written.
        /// </summary>
        [XmlIgnore]
        public bool UseJPEG
        {
            set { NoJPEG = !value; }
            get { return !NoJPEG; }
        }
        [XmlIgnore]        
        public bool ApplyDisplaySettingFL
        {
            set { OriginalFL = !value; }
            get { return !OriginalFL; }
        }

        [XmlIgnore]
        public bool MergeScenes
        {
            get { return !SplitScenes; }
        }

        /// <summary>
        /// Combines the brightfield flag with the fluorescence flag, which is the inverse of
        /// OriginalFL: both set gives Always, only BF gives BrightfieldOnly, only FL gives
        /// FluorescenceOnly, and neither gives Never.
        /// </summary>
        [XmlIgnore]
        public DisplaySettingsFlags DisplaySetting
        {
            get {
                DisplaySettingsFlags l_setting;
                if (this.ApplyDisplaySettingBF)
                {
                    if (this.ApplyDisplaySettingFL)
                        l_setting = DisplaySettingsFlags.Always;
                    else
                        l_setting = DisplaySettingsFlags.BrightfieldOnly;
                }
                else
                {
                    if (this.ApplyDisplaySettingFL)
                        l_setting = DisplaySettingsFlags.FluorescenceOnly;
                    else
                        l_setting = DisplaySettingsFlags.Never;
                }
                return l_setting;
            }
        }

        public CZItoTIFFOptions()
        {
            // Gives each new job a default tile spec, no chaining and an empty page list, so none
            // of these is null.
            TileSize = new TileSpec();
            PyramidChaining = PyramidChain.None;
            PageList = new MultiPageList();
        }

        //Copy constructor for override
        public CZItoTIFFOptions(CZItoTIFFOptions other)
        {
            // A shallow copy: PageList and TileSize are shared with the source job, so changing
            // one job's pages or tile sizes affects both. LastParsingState is not copied.
            InputFile = other.InputFile;
            OutputFolder = other.OutputFolder;
            NoJPEG = other.NoJPEG;
            UseLZW = other.UseLZW;
            OriginalFL = other.OriginalFL;
            ApplyDisplaySettingBF = other.ApplyDisplaySettingBF;
            BigTIFF = other.BigTIFF;
            SplitScenes = other.SplitScenes;
            Pyramid = other.Pyramid;
            Attachments = other.Attachments;
            Quality = other.Quality;
            Writers = other.Writers;
            Zoom = other.Zoom;
            ChannelNames = other.ChannelNames;
            SceneNames = other.SceneNames;
            PageList = other.PageList;
            TileSize = other.TileSize;
            PyramidChaining = other.PyramidChaining;
        }
    }

    /// <summary>
    /// The verb container handed to the parser. It is expected to hold either XMLVerb or
    /// ParamsVerb, matching the verb that was given.
    /// </summary>
    public sealed class Options
    {
        [VerbOption("XML", HelpText = "Use an XML parameter file.")]
        public XMLOptions XMLVerb { get; set; }

        [VerbOption("CL", HelpText = "Use parameters provided as commandline arguments.")]
        public CZItoTIFFOptions ParamsVerb { get; set; }

        //Top-level elements
        [HelpOption]
        public string GetUsage()
        {
            // Top-level help, listing the available verbs.
            string text = " " + Environment.NewLine;
            text += HelpText.AutoBuild(this, null);
            return text;
        }

        /// <summary>
        /// Chooses the help of the named verb by dispatching to that verb object's GetUsage. An
        /// unknown verb falls back to the top-level help.
        /// </summary>
        [HelpVerbOption]
        public string GetUsage(string verb)
        {
            string UsageString = " " + System.Environment.NewLine;
            switch (verb)
            {
                case "XML":
                    UsageString += XMLVerb.GetUsage();
                    break;
                case "CL":
                    UsageString +=  ParamsVerb.GetUsage();
                    break;
                default:
                    UsageString += GetUsage();
                    break;
            }
            return UsageString;
        }

        //Error checking
        public static string CheckOptions(CZItoTIFFOptions Params)
        {
            // This check changes the job: SceneNames forces SplitScenes on.
            if (Params.SceneNames)
                Params.SplitScenes = true;

            // Problems are collected as lines joined by newlines, so an empty result means every
            // check passed.
            string reason = "";

            FileInfo fi = null;
            try
            {
                // FileInfo throws on a null or badly formed path, and that failure is reported as
                // a malformed name.
                fi = new FileInfo(Params.InputFile);
            }
            catch
            {
                reason = "  Input filename is malformed!";
            }
            if (fi != null)
            {
                if (!fi.Exists)
                {
                    reason = string.Format("  File {0} does not exist!", Params.InputFile);
                  }
                fi = null;
            }

            DirectoryInfo di = null;
            try
            {
                // The output folder is only created, and only tested for writing, when it does not
                // exist yet. A folder that already exists passes without the write test.
                di = new DirectoryInfo(Params.OutputFolder);
            }
            catch
            {
                if (reason != "") reason += Environment.NewLine;
                reason += "  Output foldername is malformed!";
            }
            if (di != null)
            {
                if (!di.Exists)
                {
                    try
                    {
                        di.Create();
                        // A GUID file name avoids clashing with anything already in the folder.
                        // The probe file is created and closed, then deleted in the finally block.
                        string tempFilePath = Guid.NewGuid().ToString();
                        tempFilePath += ".tmp";
                        //Try making a file and then deleting it to test if we have write permissions
                        try
                        {
                            System.IO.File.Create(di.FullName + @"\" + tempFilePath).Close();
                        }
                        catch
                        {
                            if (reason != "") reason += Environment.NewLine;
                            reason += String.Format("  No write permissions to output directory {0}!", Params.OutputFolder);
                        }
                        finally
                        {
                            System.IO.File.Delete(di.FullName + @"\" + tempFilePath);
                        }
                    }
                    catch
                    {
                        if (reason != "") reason += Environment.NewLine;
                        reason += String.Format("  Output directory {0} cannot be created!", Params.OutputFolder);
                    }
                }
            }
            di = null;

            // Quality outside 50..99 is only reported when JPEG compression is in use. With NoJPEG
            // set, any value passes.
            if (Params.Quality < 50 || Params.Quality > 99)
            {
                if (Params.UseJPEG)
                {
                    if (reason != "") reason += Environment.NewLine;
                    reason += "Please specify a JPEG quality between 50 and 99";
                }
            }

            // Zero or negative writer counts are rejected. A value of 1337 also adds a line to the
            // result.
            if (Params.Writers <= 0)
            {
                if (reason != "") reason += Environment.NewLine;
                reason += "Invalid number of writers specified. Try 1337.";
            }
            if (Params.Writers == 1337)
            {
                if (reason != "") reason += Environment.NewLine;
                reason += "You're so 1337, my friend. Now back to work.";
            }

            return reason;
        }

        //XML options deserialization
        public class JobList
        {
            /// <summary>
            /// Each job in the list is written as a Job element under the JobList root, which takes
            /// its name from the class.
            /// </summary>
            [XmlElement(ElementName = "Job")]
            public CZItoTIFFOptions[] ConverterJobs;

            public JobList()
            {
            }
            /// <summary>
            /// Wraps a single job so that it can be written in list form.
            /// </summary>
            public JobList(CZItoTIFFOptions op)
            {
                ConverterJobs = new CZItoTIFFOptions[1];
                ConverterJobs[0] = op;
            }
        }
        /// <summary>
        /// The class name gives the serializer the root element name Job for single-job files.
        /// </summary>
        public class Job:CZItoTIFFOptions
        {
            public Job() { }
        }

        /// <summary>
        /// Reads a serialized CZItoTIFFOptions array. This format differs from the JobList written
        /// by SerializeOptionsList. Exceptions from opening the file or parsing it propagate to the
        /// caller.
        /// </summary>
        public static CZItoTIFFOptions[] DeserializeOptionsList (string fileName)
        {
            XmlSerializer ser = new XmlSerializer(typeof(CZItoTIFFOptions[]));
            using (TextReader reader = new StreamReader(fileName))
            {
                object obj = ser.Deserialize(reader);
                CZItoTIFFOptions[] Params = (CZItoTIFFOptions[])obj;
                return Params;
            }
        }

        /// <summary>
        /// Returns a Job for a single-job file, a JobList for a list file, or a string message if
        /// both fail, so callers must check the type of the result.
        /// </summary>
        public static object Deserialize(string fileName)
        {
            object o = null;
            TextReader reader = null;
            try 
            {
                // The XmlSerializer throws when the root element is not Job, which is how a
                // JobList file reaches the second attempt.
                XmlSerializer ser = new XmlSerializer(typeof(Job));
                reader = new StreamReader(fileName);
                o = ser.Deserialize(reader);
                reader.Close();
                reader = null;
            }
            catch
            {
                if (reader != null)
                    reader.Close();
                // If parsing a single job fails, try list deserialization..
                try
                {
                    // The file is opened again from the start for the list attempt.
                    XmlSerializer ser = new XmlSerializer(typeof(JobList));
                    reader = new StreamReader(fileName);
                    o = ser.Deserialize(reader);
                    reader.Close();
                    reader = null;
                }
                catch
                {
                    if (reader != null)
                        reader.Close();
                    reader = null;
                    // Returns this message in place of a parsed object.
                    o = "Problem reading XML file. Aborting.";
                }
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return o;
            
        }

        /// <summary>
        /// Reads one job whose root element is Job, set by XmlRoot. Errors propagate to the caller.
        /// </summary>
        public static CZItoTIFFOptions DeserializeOptions(string fileName)
        {
            XmlSerializer ser = new XmlSerializer(typeof(CZItoTIFFOptions));
            using (TextReader reader = new StreamReader(fileName))
            {
                object obj = ser.Deserialize(reader);
                CZItoTIFFOptions Params = (CZItoTIFFOptions)obj;
                return Params;
            }
        }

        /// <summary>
        /// Writes one job with root Job, which Deserialize can read back through its first attempt.
        /// </summary>
        public static void SerializeOptions(CZItoTIFFOptions Params, string fileName)
        {
            XmlSerializer ser = new XmlSerializer(typeof(CZItoTIFFOptions));
            TextWriter writer = new StreamWriter(fileName);
            ser.Serialize(writer, Params);
            writer.Close();
        }

        /// <summary>
        /// Writes the jobs as a JobList, the form that Deserialize reads back through its second
        /// attempt.
        /// </summary>
        public static void SerializeOptionsList(CZItoTIFFOptions[] Params, string fileName)
        {
            XmlSerializer ser = new XmlSerializer(typeof(JobList));
            JobList o = new JobList();
            o.ConverterJobs = Params;
            TextWriter writer = new StreamWriter(fileName);
            ser.Serialize(writer, o);
            writer.Close();
        }
    }
}
