/*
 * Converts a CZI image into one or more tiled TIFF files. InternalConvert opens a reader and asks
 * ConversionParameters for a queue of export bounds. It then processes the bounds in batches of
 * parallel tasks, each running CreateTiff with its own CZIReader. CreateTiff reads its region tile
 * by tile and hands each bitmap to a TileQueue, whose single consumer task writes it through a
 * TiffWriter, and the queue length throttles reading. Done is raised after the last batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using BitMiracle.LibTiff.Classic;

namespace CZItoTIFFConverter
{
    public delegate void DoneEventHandler(Object sender, EventArgs e);

    /// <summary>
    /// Passed unchanged from the constructor into every ConversionParameters instance that is
    /// created.
    /// </summary>
    public enum DisplaySettingsFlags
    {
        Never = 0,
        Always = 2,
        FluorescenceOnly = 4,
        BrightfieldOnly = 8
    }
    
    public class Converter
    {
        /// <summary>
        /// One value serves as both the size of each block read from the CZI and the TIFF tile
        /// width and height, so every bitmap fills exactly one TIFF tile.
        /// </summary>
        private const int tileSize = 2048;
        /// <summary>
        /// MaxQueueLength throttles reading in CreateTiff, MaxWriterQueueLength becomes the
        /// TiffWriter flush interval and MaxReaderQueueLength goes to each task's CZIReader;
        /// InternalConvert raises all three to 299 when more than 4 workers run.
        /// </summary>
        public int MaxQueueLength = 50;
        public int MaxWriterQueueLength = 20;
        public int MaxReaderQueueLength = 10;
        /// <summary>
        /// Read by InternalConvert as the upper bound on parallel export tasks.
        /// </summary>
        public int numWriters = 1;
        private string fileName;
        private bool splitScenes;
        private DisplaySettingsFlags applyDisplaySetting;
        private string destinationPath;

        public event DoneEventHandler Done;

        public Converter(string CZIFileName, string DestinationPath, bool OneFilePerScene = false, DisplaySettingsFlags useDisplaySetting = DisplaySettingsFlags.Always)
        {
            fileName = CZIFileName;
            splitScenes = OneFilePerScene;
            applyDisplaySetting = useDisplaySetting;
            destinationPath = DestinationPath;
        }



        /// <summary>
        /// With async set, this returns at once and runs on a background task; callers must then
        /// wait for Done rather than for the return. If that conversion fails, Done is raised with
        /// UnhandledExceptionEventArgs that hold the exception.
        /// </summary>
        public void Convert(bool async=false)
        {
            if (!async)
            {
                InternalConvert();
            }
            else
            {
                Task.Factory.StartNew(InternalConvert).ContinueWith(t => OnDone(new UnhandledExceptionEventArgs(t.Exception, false)), TaskContinuationOptions.OnlyOnFaulted);
            }
        }



        public int NumWriters
        {
            get { return numWriters; }
            set
            {
                // Values outside 1 to 9 are ignored and leave the previous count in place.
                if ((0 < value) && (10 > value))
                {
                    numWriters = value;
                }
            }
        }





        private int someValue=-18;

        public int Multiply(int a, int b)
        {
            return a * b;
        }

       public int SomeValue
        {
            get => someValue;
            set => someValue = value;
        }

        /// <summary>
        /// Raised on whichever thread ran the conversion, so after Convert(true) handlers run on a
        /// background thread, not the caller's.
        /// </summary>
        protected virtual void OnDone(EventArgs e)
        {
            if (Done!=null)
            {
                Done(this, e);
            }
        }

        /// <summary>
        /// Exports one bounds entry to one TIFF file. With splitScenes the region is the scene at
        /// exportBounds.StartS, offset within the full image; otherwise it is the whole image from
        /// (0,0). Only the Start index of each dimension is used.
        /// </summary>
        private void CreateTiff(CZIReader reader, Zeiss.Micro.Imaging.SubsetBounds exportBounds, bool splitScenes, DisplaySettingsFlags applyDisplaySetting)
        {
            var fInfo = reader.CZIimage.FileInfo;
            // Strips the extension, e.g. Name "slide.czi" with Extension ".czi" gives "slide".
            string baseName = fInfo.Name.Substring(0, fInfo.Name.Length - fInfo.Extension.Length);

            int basex = 0;
            int basey = 0;
            int exportWidth = reader.SizeX;
            int exportHeight = reader.SizeY;

            if (splitScenes)
            {
                basex = reader.SceneStartX(exportBounds.StartS);
                basey = reader.SceneStartY(exportBounds.StartS);
                exportWidth = reader.SceneSizeX(exportBounds.StartS);
                exportHeight = reader.SceneSizeY(exportBounds.StartS);
            }

            // Rounds up so a partial tile at the edge still gets read: a width of 5000 gives 5000
            // / 2048 = 2.44, so 3 columns.
            int cols = (int)Math.Ceiling((float)exportWidth / tileSize);
            int rows = (int)Math.Ceiling((float)exportHeight / tileSize);

            ConversionParameters conversionParameters = new ConversionParameters(reader.CZIimage, splitScenes, applyDisplaySetting);
            conversionParameters.PrepareProps(reader.CZIimage, exportBounds);

            string filenameAddSymb = conversionParameters.FilenameAppendix(exportBounds.StartS, exportBounds.StartT, exportBounds.StartC, exportBounds.StartZ);

            // Built with a literal backslash as separator between destinationPath and the base
            // name.
            string filename = destinationPath + @"\" + baseName + filenameAddSymb + ".tif";

            TiffWriter writer = new TiffWriter(exportWidth, exportHeight, tileSize, tileSize, conversionParameters.DestTiffImageProps.DestPixelType, filename);
            writer.MaxWriteQueueLenght = MaxWriterQueueLength;
            TileQueue writeQ = new TileQueue(writer);
            Bitmap bmp=null;
            bool skipRead = false;
            int i, j, xPos, yPos;
            TileQueue.QueueMember tempWQ;
            for (i=0;i< rows;i++)
            {
                for (j=0;j<cols;j++)
                {
                    if(!skipRead) // we have to read
                    {
                        // Absolute position in the source image: scene origin plus tile offset.
                        xPos = basex + j * tileSize;
                        yPos = basey + i * tileSize;

                        bmp = reader.getTile(xPos, yPos, tileSize, tileSize, exportBounds.StartC, exportBounds.StartZ, exportBounds.StartT, conversionParameters);
                    }


                    // Positions here are relative to the export origin because the TIFF holds only
                    // the export region; e.g. a scene at basex 10000 reads column 1 from x = 12048
                    // but places it at x = 2048.
                    tempWQ = new TileQueue.QueueMember(bmp, j * tileSize, i * tileSize);
                    // Back-pressure: once more than MaxQueueLength tiles are pending, reading
                    // pauses until at most 20 remain. The queue is checked only every 20 s, and a
                    // failure of the consumer is thrown here.
                    if (writeQ.Count > MaxQueueLength)
                    {
                        while (writeQ.Count > 20)
                        {
                            writeQ.Consumer.Wait(20000);
                        }
                    }
                    writeQ.Enqueue(tempWQ);
                    // The queue now holds the bitmap and the consumer disposes it after writing,
                    // so the local reference is dropped.
                    bmp = null;
                }
                // Forces a collection and waits for finalizers once per row, so memory from tiles
                // already written is released before the next row is read.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // Marks the queue complete; without it the consumer's enumeration never ends,
            // AllWritten never turns true and the wait below would not end.
            writeQ.AllTilesAdded();


            // The file is closed only after the consumer has written every tile. It is polled
            // every 5 s at most, and a failure of the consumer is thrown here.
            while ((writeQ.Tiles.Count > 0) || (!writeQ.AllWritten))
            {
                writeQ.Consumer.Wait(5000);
            }
            // Close flushes and closes the file, so it has to follow the wait; otherwise the
            // consumer could still be writing tiles.
            writer.Close();
        }

        /// <summary>
        /// Runs the whole conversion on the calling thread. The main reader only supplies the image
        /// for ConversionParameters and the list of bounds. If a task throws, Task.WaitAll throws
        /// an AggregateException and the method leaves before OnDone.
        /// </summary>
        private void InternalConvert()
        {
            // Initialize Reader & Writer
            CZIReader reader = new CZIReader(fileName);

            ConversionParameters conversionParameters = new ConversionParameters(reader.CZIimage, splitScenes, applyDisplaySetting);

            Queue<Zeiss.Micro.Imaging.SubsetBounds> boundsQueue = conversionParameters.ExportBoundsQueue();

            int numWorkers = 0;
            // Sums physical cores over all processors via WMI, e.g. two processors with 8 cores
            // each give 16, and the sum is then capped at numWriters.
            foreach (ManagementObject item in new ManagementObjectSearcher(
                "Select * from Win32_Processor").Get())
            {
                numWorkers += int.Parse(item["NumberOfCores"].ToString());
            }
            numWorkers=Math.Min(numWorkers,numWriters);

            if (numWorkers >4)
            {
                MaxQueueLength = 299;
                MaxWriterQueueLength = 299;
                MaxReaderQueueLength = 299;
            }


            // Works in batches: up to numWorkers exports start together and the next batch waits
            // until all have finished, e.g. 5 bounds with 2 workers run as 2, 2 and 1.
            while(boundsQueue.Count>0)
            {
                List<Task> thingsToDo=new List<Task>();
                List<CZIReader> tempReaders = new List<CZIReader>();

                for (int i = 0; i < numWorkers; i++)
                {
                    if (boundsQueue.Count > 0)
                    {

                        // Each task gets its own reader, so no reader is shared between threads; it
                        // is disposed here, like the main reader, once the batch is written.
                        CZIReader tempReader=new CZIReader(fileName);
                        tempReaders.Add(tempReader);
                        tempReader.MaxReadQueueLenght = MaxReaderQueueLength;
                        // tempReader and tempBounds are declared inside the loop, so each lambda
                        // captures its own pair rather than the last one assigned.
                        Zeiss.Micro.Imaging.SubsetBounds tempBounds=boundsQueue.Dequeue();
                        thingsToDo.Add(Task.Factory.StartNew(() => CreateTiff(tempReader, tempBounds, splitScenes, applyDisplaySetting)));
                        
                    }
                }
                Task.WaitAll(thingsToDo.ToArray());
                foreach (CZIReader tempReader in tempReaders)
                    tempReader.Dispose();
            }

            reader.Dispose();
            reader = null;

            OnDone(new EventArgs());
        }
    }
}
