/*
 * Checks, one at a time, the rules that whole jobs rest on. Most tests open a sample with
 * CZIReader and build ConversionParameters from its CZIimage to test file suffixes and the
 * display-settings choice; others test page-list expansion, CheckOptions' reasons, the range
 * NumWriters accepts and reading job XML. Pixels here come straight from a reader tile, without
 * TIFF writing or JPEG loss, so they use a tolerance of 1 where JobTests uses 8.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static CZItoTIFFConverter.Tests.TestFiles;

namespace CZItoTIFFConverter.Tests
{
    /// <summary>
    /// The rules and branches that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void FilenameAppendixNamesOnlyWhatVaries()
        {
            var fluorescence = new CZIReader(Sample("fluorescence"));
            var brightfield = new CZIReader(Sample("brightfield"));

            // Unsplit, the scene index 1 in the first argument adds no S; only C and Z, which vary
            // in this sample, are named.
            Assert.Equal("_C1Z0", new ConversionParameters(fluorescence.CZIimage).FilenameAppendix(1, 0, 1, 0));
            Assert.Equal("_S1C0Z1", new ConversionParameters(fluorescence.CZIimage, true).FilenameAppendix(1, 0, 0, 1));
            var single = new ConversionParameters(brightfield.CZIimage, true);
            Assert.Equal("", single.FilenameAppendix(0, 0, 0, 0));
            // The padding follows the largest selected index.
            single.ZLevels = new[] { 0, 120 };
            // 120 has three digits, so Z 7 is padded to 007.
            Assert.Equal("_Z007", single.FilenameAppendix(0, 0, 0, 7));
            // A narrowed selection names its dimension even at index 0.
            var narrowed = new ConversionParameters(fluorescence.CZIimage);
            narrowed.Channels = new[] { 0 };
            Assert.Equal("_C0Z1", narrowed.FilenameAppendix(0, 0, 0, 1));
        }

        /// <summary>
        /// Fluorescence is mapped under FluorescenceOnly and Always, brightfield under
        /// BrightfieldOnly and Always, and Never leaves both raw. For blue, 0.2 and 0.6 of 255 are
        /// 51 and 153, so (120 - 51) * 255 / 102 ≈ 172.
        /// </summary>
        [Theory]
        // Gray8 at x 40, y 10: raw 60, mapped through Low 0.1 .. High 0.5 to 86.
        [InlineData("fluorescence", DisplaySettingsFlags.Never, 60)]
        [InlineData("fluorescence", DisplaySettingsFlags.FluorescenceOnly, 86)]
        [InlineData("fluorescence", DisplaySettingsFlags.BrightfieldOnly, 60)]
        [InlineData("fluorescence", DisplaySettingsFlags.Always, 86)]
        // Bgr24 blue at x 30: raw 120, mapped through Low 0.2 .. High 0.6 to 172.
        [InlineData("brightfield", DisplaySettingsFlags.Never, 120)]
        [InlineData("brightfield", DisplaySettingsFlags.FluorescenceOnly, 120)]
        [InlineData("brightfield", DisplaySettingsFlags.BrightfieldOnly, 172)]
        [InlineData("brightfield", DisplaySettingsFlags.Always, 172)]
        public void DisplaySettingChoiceGivesRawOrMappedValues(string kind, DisplaySettingsFlags flags, int expected)
        {
            var reader = new CZIReader(Sample(kind));
            var parameters = new ConversionParameters(reader.CZIimage, false, flags);
            // The first export bounds supply the starting C, Z and T, and PrepareProps gets the
            // same bounds before the tile is read.
            var bounds = parameters.ExportBoundsQueue().Peek();
            parameters.PrepareProps(reader.CZIimage, bounds);

            Bitmap tile = reader.getTile(0, 0, 96, 32, bounds.StartC, bounds.StartZ, bounds.StartT, parameters);

            BitmapData data = tile.LockBits(new Rectangle(0, 0, 96, 32), ImageLockMode.ReadOnly, tile.PixelFormat);
            // One byte for Gray8 and three for Bgr24; Bgr24 stores blue first, so the offset lands
            // on blue.
            int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(tile.PixelFormat) / 8;
            Near(expected, Marshal.ReadByte(data.Scan0, 10 * data.Stride + (kind == "brightfield" ? 30 : 40) * bytesPerPixel), 1);
            tile.UnlockBits(data);
        }

        [Fact]
        public void NestedChainingKeepsAPageWhoseContinueAddsNothing()
        {
            var pages = new CZItoTIFFOptions.TIFFMultiPageList();
            pages.Pages.Add(SubImageType.x1);
            pages.Pages.Add(SubImageType.Continue);

            // An image no larger than a tile needs no reduced level.
            pages.Expand(1000, 800, 2048, 2048, PyramidChain.Nested);

            // Expand drops the trailing Continue page and keeps the x1 page, which carries no
            // sub-IFDs.
            Assert.Equal(SubImageType.x1, Assert.Single(pages.Pages));
            Assert.Equal(0, pages.PageProperties[0].numSubIFDs);
        }

        [Fact]
        public void CheckOptionsGivesEveryReason()
        {
            string created = NewFolder();
            // Null input, quality 40 outside 50 to 99 and zero writers each add a reason to the
            // one string returned.
            var bad = new CZItoTIFFOptions { InputFile = null, OutputFolder = created, Quality = 40, Writers = 0 };
            // NoJPEG stops the quality check, the odd writer count is quoted back, and SceneNames
            // switches SplitScenes on.
            var odd = new CZItoTIFFOptions { InputFile = "missing.czi", OutputFolder = created, NoJPEG = true, Quality = 40, Writers = 1337, SceneNames = true };
            var good = new CZItoTIFFOptions { InputFile = Sample("gray16"), OutputFolder = created };

            string badReason = Options.CheckOptions(bad);
            string oddReason = Options.CheckOptions(odd);

            Assert.Contains("Input filename is malformed!", badReason);
            Assert.Contains("JPEG quality between 50 and 99", badReason);
            Assert.Contains("Invalid number of writers", badReason);
            // NewFolder only names the folder, so its existence shows that CheckOptions creates
            // the output folder.
            Assert.True(Directory.Exists(created));
            Assert.Contains("missing.czi does not exist!", oddReason);
            Assert.Contains("1337", oddReason);
            Assert.DoesNotContain("JPEG", oddReason);
            Assert.True(odd.SplitScenes);
            // An empty string means the job passes every check.
            Assert.Equal("", Options.CheckOptions(good));
        }

        [Fact]
        public void NumWritersKeepsOnlyOneToNine()
        {
            var converter = new Converter(Sample("gray16"), NewFolder());

            converter.NumWriters = 9;
            // 10 and then 0 are ignored, leaving the last valid value, 9.
            converter.NumWriters = 10;
            Assert.Equal(9, converter.NumWriters);
            converter.NumWriters = 0;
            Assert.Equal(9, converter.NumWriters);
        }

        [Fact]
        public void DeserializeReadsAJobAJobListOrGivesAReason()
        {
            string job = Path.GetTempFileName();
            string list = Path.GetTempFileName();
            string broken = Path.GetTempFileName();
            Options.SerializeOptions(new CZItoTIFFOptions { InputFile = "one.czi" }, job);
            Options.SerializeOptionsList(new[] { new CZItoTIFFOptions(), new CZItoTIFFOptions() }, list);
            // Parallel_Writers must be a number, so "many" makes reading fail.
            File.WriteAllText(broken, "<Job><Parallel_Writers>many</Parallel_Writers></Job>");

            // The runtime type of the result tells a single job from a list.
            Assert.Equal("one.czi", Assert.IsType<Options.Job>(Options.Deserialize(job)).InputFile);
            Assert.Equal(2, Assert.IsType<Options.JobList>(Options.Deserialize(list)).ConverterJobs.Length);
            // Deserialize returns the reason as a string instead of throwing.
            Assert.Equal("Problem reading XML file. Aborting.", Options.Deserialize(broken));
        }
    }
}
