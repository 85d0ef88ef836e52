/*
 * Runs whole conversion jobs on the sample CZI files and checks what they write. Most tests call
 * Program.Main through Run, with the CL verb (-i input, -t target) or the XML verb (-x job file,
 * -o output), then read back a TIFF's first tile and compare pixels within Near's tolerance.
 * NewFolder only names a folder, so a test can show that a run never created one. The last test
 * drives Converter directly and waits on its Done event.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using static CZItoTIFFConverter.Tests.TestFiles;

namespace CZItoTIFFConverter.Tests
{
    /// <summary>
    /// One test a job, through the start, Converter and Options on the samples.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void CommandLineConversionWritesOneMappedGreyFilePerPlane()
        {
            string folder = NewFolder();

            // Exit code 0 marks success; the help and failure tests below expect 1.
            Assert.Equal(0, Run(out _, "CL", "-i", Sample("fluorescence"), "-t", folder));

            Assert.Equal(4, Directory.GetFiles(folder).Length);
            Image c0z0 = ReadTiff(Path.Combine(folder, "fluorescence_C0Z0.tif"));
            // 176 by 80 is the union of the two scene rectangles checked in the next test: 128 +
            // 48 across and 48 + 32 down.
            Assert.Equal(new[] { 176, 80, 8, 1 }, new[] { c0z0.Width, c0z0.Height, c0z0.Bits, c0z0.Samples });
            // Channel 0 maps Low 0.1 .. High 0.5: raw 60 gives (60 - 25.5) * 2.5.
            Near(86, c0z0.At(40, 10));
            // Scene 1 adds 60: raw (140 + 120 + 60) % 256 = 64.
            Near(96, c0z0.At(140, 60));
            // x 20, y 60 is below scene 0's 32 rows and left of scene 1's x 128, so the gap
            // between the scenes is expected to be black.
            Near(0, c0z0.At(20, 60));
            // Channel 1 maps Low 0 .. High 0.25: raw 5 + 4 + 40 = 49 gives 196.
            Near(196, ReadTiff(Path.Combine(folder, "fluorescence_C1Z0.tif")).At(5, 2));
        }

        [Fact]
        public void SceneNamesSplitScenesIntoTheirOwnRectangles()
        {
            string folder = NewFolder();

            Assert.Equal(0, Run(out _, "CL", "-i", Sample("fluorescence"), "-t", folder, "-S", "-w", "4"));

            Assert.Equal(8, Directory.GetFiles(folder).Length);
            Image scene0 = ReadTiff(Path.Combine(folder, "fluorescence_S0C0Z1.tif"));
            // Scene 0 starts at the document's corner, so local (40, 10) is the same point as in
            // the first test, and 80 maps to (80 - 25.5) * 2.5 ≈ 136.
            Assert.Equal(new[] { 96, 32 }, new[] { scene0.Width, scene0.Height });
            // Z 1 adds 20: raw 40 + 20 + 20 = 80.
            Near(136, scene0.At(40, 10));
            Image scene1 = ReadTiff(Path.Combine(folder, "fluorescence_S1C0Z0.tif"));
            // Local (12, 12) is the document's (140, 60), the point that gave 96 in the first
            // test.
            Assert.Equal(new[] { 48, 32 }, new[] { scene1.Width, scene1.Height });
            // The file starts at x 128, y 48 of the document.
            Near(96, scene1.At(12, 12));
        }

        [Fact]
        public void SingleXmlJobRunsAsACopyWithTheOutputOverridden()
        {
            string folder = NewFolder();
            string jobFile = Path.GetTempFileName();
            string other = NewFolder();
            Options.SerializeOptions(new CZItoTIFFOptions { InputFile = Sample("brightfield"), OutputFolder = folder }, jobFile);

            Assert.Equal(0, Run(out _, "XML", "-x", jobFile, "-o", other));

            // The job's own folder never got created, so the run used only the override.
            Assert.False(Directory.Exists(folder));
            Assert.True(File.Exists(Path.Combine(other, "brightfield.tif")));
        }

        [Fact]
        public void XmlJobListRunsEveryJobAndIgnoresTheOverrides()
        {
            string brightfield = NewFolder();
            string gray16 = NewFolder();
            string other = NewFolder();
            string jobFile = Path.GetTempFileName();
            Options.SerializeOptionsList(new[]
            {
                new CZItoTIFFOptions { InputFile = Sample("brightfield"), OutputFolder = brightfield },
                new CZItoTIFFOptions { InputFile = Sample("gray16"), OutputFolder = gray16 }
            }, jobFile);

            Assert.Equal(0, Run(out _, "XML", "-x", jobFile, "-o", other));

            Assert.False(Directory.Exists(other));
            Assert.True(File.Exists(Path.Combine(brightfield, "brightfield.tif")));
            Image image = ReadTiff(Path.Combine(gray16, "gray16.tif"));
            // The 16-bit input comes out 8-bit; High 0.5 of 65535 is 32767.5, so 23000 / 32767.5 *
            // 255 ≈ 179.
            Assert.Equal(8, image.Bits);
            // 16-bit data maps through Low 0 .. High 0.5: 1000 + 300 * 40 + 500 * 20 = 23000.
            Near(179, image.At(40, 20));
        }

        /// <summary>
        /// No arguments or a bare help print the verb list, help with a verb prints that verb's
        /// options, and a missing -i or a non-numeric -q yields an error report naming the option.
        /// </summary>
        [Theory]
        [InlineData("Use an XML parameter file.")]
        [InlineData("Use an XML parameter file.", "help")]
        [InlineData("-t, --TargetFolder", "help", "CL")]
        [InlineData("-x, --XMLFile", "help", "XML")]
        [InlineData("ERROR(S):\r\n  -i, --Input", "CL", "-t", "out")]
        [InlineData("ERROR(S):\r\n  -q, --Quality", "CL", "-i", "x.czi", "-t", "out", "-q", "abc")]
        public void HelpAndFailedParsesPrintTheUsageAndFail(string expected, params string[] args)
        {
            string output;

            Assert.Equal(1, Run(out output, args));

            Assert.Contains(expected.Replace("\r\n", System.Environment.NewLine), output);
            // The note about a trailing '\' appears exactly when an error report is printed, never
            // with plain help.
            Assert.Equal(expected.StartsWith("ERROR"), output.Contains("trailing '\\'"));
        }

        [Fact]
        public void JobFailingItsChecksIsNotConverted()
        {
            string folder = NewFolder();
            string output;

            Assert.Equal(1, Run(out output, "CL", "-i", Path.Combine(folder, "missing.czi"), "-t", folder));

            Assert.Contains("missing.czi does not exist!", output);
            // GetFiles would throw on a missing folder, so the checks created the target folder
            // even though no file was written.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void JobFilesAreSavedAndLoaded()
        {
            string file = Path.GetTempFileName();
            var job = new CZItoTIFFOptions { InputFile = "a.czi", OutputFolder = "out", SplitScenes = true, Writers = 3, Zoom = Divisor.x4 };
            // 1000 comes back as 992, the largest multiple of 16 not above it.
            job.TileSize.Width = 1000;

            Options.SerializeOptions(job, file);
            CZItoTIFFOptions loaded = Options.DeserializeOptions(file);

            Assert.Equal(new object[] { "a.czi", "out", true, 3, Divisor.x4, 992 },
                new object[] { loaded.InputFile, loaded.OutputFolder, loaded.SplitScenes, loaded.Writers, loaded.Zoom, loaded.TileSize.Width });
            using (var writer = new StreamWriter(file))
            {
                // A list written by a plain XmlSerializer, not by SerializeOptionsList, must still
                // read back as two jobs.
                new XmlSerializer(typeof(CZItoTIFFOptions[])).Serialize(writer, new[] { job, job });
            }
            Assert.Equal(2, Options.DeserializeOptionsList(file).Length);
        }

        [Fact]
        public void AsynchronousConversionReturnsAtOnceAndRaisesDone()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            // A copy, so that no other test's reader holds the file open.
            string input = Path.Combine(folder, "brightfield.czi");
            File.Copy(Sample("brightfield"), input);
            var converter = new Converter(input, folder, false, DisplaySettingsFlags.Never);
            var done = new ManualResetEventSlim();
            converter.Done += (sender, e) => done.Set();

            // With true the conversion runs in the background, so Convert returns before Done is
            // raised.
            converter.Convert(true);

            Assert.False(done.IsSet);
            // The sixty-second bound makes a hung conversion fail the test instead of blocking it.
            Assert.True(done.Wait(60000));
            Image image = ReadTiff(Path.Combine(folder, "brightfield.tif"));
            Assert.Equal(new[] { 96, 32, 3 }, new[] { image.Width, image.Height, image.Samples });
            // Raw colours: R 200, G 8y, B 4x.
            Near(200, image.At(30, 10, 0));
            Near(80, image.At(30, 10, 1));
            Near(120, image.At(30, 10, 2));
            // Every reader has let go of the input.
            File.Open(input, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            // A failed conversion raises Done with its exception.
            var failing = new Converter(Path.Combine(folder, "missing.czi"), folder);
            EventArgs failure = null;
            failing.Done += (sender, e) => { failure = e; done.Set(); };
            // The same event is reused, so it must be cleared, or Wait would return at once from
            // the first run's Set.
            done.Reset();
            failing.Convert(true);
            Assert.True(done.Wait(60000));
            // Success and failure are told apart by the type of Done's argument.
            Assert.IsType<UnhandledExceptionEventArgs>(failure);
        }
    }
}
