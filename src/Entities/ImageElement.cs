/*
 * Describes one stored interface element: its pixel template as a comma-separated string, its
 * size, expected position and tolerance, with the parsed pixel grid cached on first use.
 */
using System;

namespace NativeMethods.Entities
{
    public class ImageElement
    {
        private string bitmapString;
        /// <summary>
        /// Parsed grid built lazily by GetPixelArray and dropped whenever BitmapString is set, so
        /// the next call reparses.
        /// </summary>
        private volatile int[][] pixelArray;
        private readonly object pixelArrayLock = new object();

        public ImageElement() { }

        public string Type { get; set; }
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }

        public int Tolerance { get; set; }

        public string[] SameIconAs { get; set; }

        /// <summary>True when this element has a positive tolerance.</summary>
        public bool IsAnchored() => Tolerance > 0;

        public string BitmapString
        {
            get { return bitmapString; }
            set
            {
                lock (pixelArrayLock)
                {
                    bitmapString = value;
                    pixelArray = null;
                }
            }
        }

        public int[][] GetPixelArray()
        {
            // One read of the volatile field, so the null test and the return use the same array
            // even if a setter clears it meanwhile.
            var pixelArray = this.pixelArray;
            if (pixelArray != null)
            {
                return pixelArray;
            }

            // Parse and store under the setter's lock, so a grid of a replaced string is never kept;
            // a caller that waited for the lock takes the grid the one before it stored.
            lock (pixelArrayLock)
            {
                pixelArray = this.pixelArray ?? ImageHelper.ParsePixelArray(this.bitmapString, this.Width, this.Height);
                this.pixelArray = pixelArray;
            }

            return pixelArray;
        }
    }
}
