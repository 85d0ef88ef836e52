/*
 * Connects a tile producer to a TiffWriter through an unbounded blocking queue. Creating the queue
 * with a writer starts one consumer task that takes tiles in insertion order, writes each one and
 * disposes its bitmap. The producer adds tiles with Enqueue and calls AllTilesAdded when done,
 * after which the consumer finishes and sets AllWritten.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace CZItoTIFFConverter
{
    class TileQueue
    {
        public class QueueMember
        {
            public Bitmap bmp; // Actual image tile
            public int xPos; // x position in full framed dimension
            public int yPos; // y position in full framed dimension
            public QueueMember()
            {
            }
            public QueueMember(Bitmap bitmap, int x, int y)
            {
                bmp = bitmap;
                xPos = x;
                yPos = y;
            }
            public void Dispose()
            {
                bmp.Dispose();
            }
        }

        private BlockingCollection<QueueMember> tiles;

        public bool AllWritten=false;

        // The consumer task; it ends faulted when the writer throws.
        public Task Consumer;
        
        private TiffWriter writer;

        public BlockingCollection<QueueMember> Tiles
        {
            get => tiles;
        }

        public TiffWriter Writer
        {
            get => writer;
            set => writer = value;
        }

        public TileQueue()
        {
            tiles = new BlockingCollection<QueueMember>(new ConcurrentQueue<QueueMember>());
        }


        public TileQueue(TiffWriter tiffWriter)
        {
            tiles = new BlockingCollection<QueueMember>(new ConcurrentQueue<QueueMember>());
            writer = tiffWriter;
            Start();
        }

        public int Count
        {
            get => tiles.Count;
        }

        /// <summary>
        /// Returns false without starting when no writer is set, so the parameterless constructor
        /// needs Writer assigned before Start.
        /// </summary>
        public bool Start()
        {
            if (writer == null)
            {
                return false;
            }
            Consumer = Task.Factory.StartNew(Write);

            return true;
        }

 
        private void  Write()
        {
            // GetConsumingEnumerable blocks while the queue is empty and ends only after
            // CompleteAdding, once all tiles are taken.
            foreach (var tile in tiles.GetConsumingEnumerable())
            {
                try
                {
                    writer.AddTile(tile.bmp, tile.xPos, tile.yPos);
                }
                finally
                {
                    // Each bitmap is disposed even when writing fails; on failure the loop ends,
                    // AllWritten stays false and tiles still queued are not disposed.
                    tile.Dispose();
                }
            }
            AllWritten = true;
        }
        
        /// <summary>
        /// The collection has no capacity limit, so this never blocks; adding after AllTilesAdded
        /// throws InvalidOperationException.
        /// </summary>
        public void Enqueue (QueueMember tile)
        {
            tiles.TryAdd(tile);
        }

        /// <summary>
        /// Returns null without waiting when the queue is empty; a tile taken here is never seen by
        /// the consumer.
        /// </summary>
        public QueueMember Deqeue()
        {
            QueueMember tile;
            tiles.TryTake(out tile);
            return tile;

        }

        public void AllTilesAdded()
        {
            tiles.CompleteAdding();
        }
    }
}
