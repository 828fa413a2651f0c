/*
 * Finds pixel templates inside screen captures held as jagged arrays of packed colour integers,
 * one array per row. Bitmaps become arrays through GetPixelArray, and string templates through
 * ParsePixelArray or CreatePixelArray. The public FindBitmap and FindBitmapPoint overloads check
 * sizes, convert their inputs and pass both grids to TryFindNeedle, which picks an exact or a
 * per-channel-tolerant row-major scan. AnchoredDistance scores an element only at its stored X,Y,
 * while TryFindFadedNeedle calls CorrelationAt over a square around an expected point. No state is
 * shared between calls.
 */
using NativeMethods.Entities;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace NativeMethods
{
    public static class ImageHelper
    {
        /// <summary>
        /// Per-channel absolute distance a screen pixel may deviate from the stored template pixel and still count as a
        /// match in the tolerant scan.
        /// </summary>
        private const int ChannelTolerance = 7;

        /// <summary>
        /// Drops the top byte and splits the low 24 bits into red, green and blue, the layout every
        /// scan here unpacks; for example 16711935 is 0xFF00FF, giving r 255, g 0, b 255.
        /// </summary>
        public static void ConvertDecimalToRGB(int decimalValue, out int r, out int g, out int b)
        {
            int rgbValue = decimalValue & 0xFFFFFF;

            r = (rgbValue >> 16) & 0xFF;
            g = (rgbValue >> 8) & 0xFF;
            b = rgbValue & 0xFF;
        }

        /// <summary>
        /// Rejects null or empty grids and needles larger than the haystack, then hands the
        /// inclusive start ranges to the chosen scan. Widths come from row 0 only, so both grids
        /// are taken as rectangular.
        /// </summary>
        private static bool TryFindNeedle(int[][] haystack, int[][] needle, bool pixelCheck, bool lastMatch, out Point point)
        {
            point = Point.Empty;

            if (haystack is null || needle is null)
            {
                return false;
            }

            var haystackHeight = haystack.Length;
            var needleHeight = needle.Length;

            if (haystackHeight == 0 || needleHeight == 0)
            {
                return false;
            }

            var haystackWidth = haystack[0].Length;
            var needleWidth = needle[0].Length;

            // Last valid top-left start; for a 100-wide screen and a 10-wide needle maxX is 90,
            // and x = 90 covers columns 90 to 99.
            var maxY = haystackHeight - needleHeight;
            var maxX = haystackWidth - needleWidth;

            if (maxY < 0 || maxX < 0)
            {
                return false;
            }

            // lastMatch makes the scan keep going and report the final hit instead of the first.
            return pixelCheck
                ? ScanTolerant(haystack, needle, maxX, maxY, lastMatch, out point)
                : ScanExact(haystack, needle, maxX, maxY, lastMatch, out point);
        }

        /// <summary>Exact-equality scan.</summary>
        private static bool ScanExact(int[][] haystack, int[][] needle, int maxX, int maxY, bool lastMatch, out Point point)
        {
            // Compares whole integers, so the top byte counts too. Candidates are rejected in
            // three cheap stages: the first needle pixel, then the rest of row 0 from column 1,
            // then rows 1 onward from column 0, so no pixel is compared twice.
            point = Point.Empty;
            var needleHeight = needle.Length;
            var needleWidth = needle[0].Length;
            var firstRow = needle[0];
            var firstPixel = firstRow[0];
            var found = false;

            for (var y = 0; y <= maxY; y++)
            {
                var hayRow = haystack[y];

                for (var x = 0; x <= maxX; x++)
                {
                    if (hayRow[x] != firstPixel)
                    {
                        continue;
                    }

                    var firstRowOk = true;
                    for (var j = 1; j < needleWidth; j++)
                    {
                        if (hayRow[x + j] != firstRow[j])
                        {
                            firstRowOk = false;
                            break;
                        }
                    }

                    if (!firstRowOk)
                    {
                        continue;
                    }

                    var allMatch = true;
                    for (var i = 1; i < needleHeight; i++)
                    {
                        var hayRowI = haystack[y + i];
                        var needleRowI = needle[i];
                        for (var j = 0; j < needleWidth; j++)
                        {
                            if (hayRowI[x + j] != needleRowI[j])
                            {
                                allMatch = false;
                                break;
                            }
                        }

                        if (!allMatch)
                        {
                            break;
                        }
                    }

                    // With lastMatch the point is overwritten on every hit, so the result is the
                    // last match in row-major order: the lowest row, then the rightmost start in
                    // it. Overlapping matches all count.
                    if (allMatch)
                    {
                        point = new Point(x, y);
                        if (!lastMatch)
                        {
                            return true;
                        }
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Tolerant scan: a screen pixel matches the template when EVERY channel differs by at most
        /// <see cref="ChannelTolerance"/>.
        /// </summary>
        private static bool ScanTolerant(int[][] haystack, int[][] needle, int maxX, int maxY, bool lastMatch, out Point point)
        {
            // Same scan order and lastMatch handling as ScanExact, but only bits 0 to 23 are read,
            // so the top byte never affects the result.
            point = Point.Empty;
            var needleHeight = needle.Length;
            var needleWidth = needle[0].Length;
            // Unpack the template once into per-channel rows so the inner comparison is a few subtractions.
            var needleR = new byte[needleHeight][];
            var needleG = new byte[needleHeight][];
            var needleB = new byte[needleHeight][];
            for (var i = 0; i < needleHeight; i++)
            {
                needleR[i] = new byte[needleWidth];
                needleG[i] = new byte[needleWidth];
                needleB[i] = new byte[needleWidth];
                var rowI = needle[i];
                for (var j = 0; j < needleWidth; j++)
                {
                    var v = rowI[j];
                    needleR[i][j] = (byte)((v >> 16) & 0xFF);
                    needleG[i][j] = (byte)((v >> 8) & 0xFF);
                    needleB[i][j] = (byte)(v & 0xFF);
                }
            }

            // Cheap prefilter on the first pixel of the template using the same tolerance.
            var firstR = needleR[0][0];
            var firstG = needleG[0][0];
            var firstB = needleB[0][0];
            var found = false;

            for (var y = 0; y <= maxY; y++)
            {
                var hayRow = haystack[y];

                for (var x = 0; x <= maxX; x++)
                {
                    // Example: a template first pixel (100, 50, 200) accepts a screen pixel (107,
                    // 43, 200) but rejects (108, 50, 200), since 8 exceeds 7.
                    var first = hayRow[x];
                    int dr = Math.Abs(((first >> 16) & 0xFF) - firstR);
                    if (dr > ChannelTolerance) continue;
                    int dg = Math.Abs(((first >> 8) & 0xFF) - firstG);
                    if (dg > ChannelTolerance) continue;
                    int db = Math.Abs((first & 0xFF) - firstB);
                    if (db > ChannelTolerance) continue;

                    // The full check starts at row 0, column 0 and so repeats the first pixel; the
                    // loop condition stops after the first row holding a failing pixel.
                    var allMatch = true;
                    for (var i = 0; i < needleHeight && allMatch; i++)
                    {
                        var hayRowI = haystack[y + i];
                        var needleRi = needleR[i];
                        var needleGi = needleG[i];
                        var needleBi = needleB[i];
                        for (var j = 0; j < needleWidth; j++)
                        {
                            var v = hayRowI[x + j];
                            int cr = Math.Abs(((v >> 16) & 0xFF) - needleRi[j]);
                            if (cr > ChannelTolerance) { allMatch = false; break; }
                            int cg = Math.Abs(((v >> 8) & 0xFF) - needleGi[j]);
                            if (cg > ChannelTolerance) { allMatch = false; break; }
                            int cb = Math.Abs((v & 0xFF) - needleBi[j]);
                            if (cb > ChannelTolerance) { allMatch = false; break; }
                        }
                    }

                    if (allMatch)
                    {
                        point = new Point(x, y);
                        if (!lastMatch)
                        {
                            return true;
                        }
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Mean per-pixel worst-channel distance between an element and the screen, sampled only over the
        /// element's own rectangle. Lower is a better match, 0 is exact.
        /// Returns <see cref="double.MaxValue"/> when the element cannot fit the screen or the running total
        /// exceeds <paramref name="cutoff"/> times the pixel count.
        /// </summary>
        public static double AnchoredDistance(ImageElement imageElement, int[][] haystack, double cutoff)
        {
            // Null inputs, an empty screen, a non-positive size and any part of the rectangle off
            // the screen all yield double.MaxValue, the same value a cutoff failure returns.
            if (imageElement is null || haystack is null)
            {
                return double.MaxValue;
            }

            var screenHeight = haystack.Length;
            // Screen width comes from row 0 and bounds every row.
            var screenWidth = screenHeight > 0 ? haystack[0].Length : 0;
            if (screenHeight == 0 || imageElement.Width <= 0 || imageElement.Height <= 0)
            {
                return double.MaxValue;
            }

            if (imageElement.X < 0 || imageElement.Y < 0 ||
                imageElement.X + imageElement.Width > screenWidth ||
                imageElement.Y + imageElement.Height > screenHeight)
            {
                return double.MaxValue;
            }

            // The template is indexed from its own origin, while the screen is offset by X and Y.
            var template = imageElement.GetPixelArray();
            // Long keeps the pixel count and the running total from overflowing; each pixel adds
            // at most 255.
            var pixelCount = (long)imageElement.Width * imageElement.Height;
            var cutoffTotal = cutoff * pixelCount;

            long total = 0;
            for (var y = 0; y < imageElement.Height; y++)
            {
                var screenRow = haystack[imageElement.Y + y];
                var templateRow = template[y];

                for (var x = 0; x < imageElement.Width; x++)
                {
                    var screenPixel = screenRow[imageElement.X + x];
                    var templatePixel = templateRow[x];

                    // The pixel's own worst-channel difference (Chebyshev distance).
                    var distance = Math.Abs(((screenPixel >> 16) & 0xFF) - ((templatePixel >> 16) & 0xFF));
                    // Example: screen (10, 20, 30) against template (13, 15, 30) gives channel
                    // differences 3, 5 and 0, so the pixel adds 5.
                    var channelDistance = Math.Abs(((screenPixel >> 8) & 0xFF) - ((templatePixel >> 8) & 0xFF));
                    if (channelDistance > distance) distance = channelDistance;
                    channelDistance = Math.Abs((screenPixel & 0xFF) - (templatePixel & 0xFF));
                    if (channelDistance > distance) distance = channelDistance;

                    total += distance;
                }

                // Tested once per finished row, not per pixel. Example: a 10 by 10 element with
                // cutoff 5 gives cutoffTotal 500; if the total after row 4 is 520, the remaining
                // rows are skipped.
                if (total > cutoffTotal)
                {
                    return double.MaxValue;
                }
            }

            // Mean worst-channel difference, between 0 and 255.
            return (double)total / pixelCount;
        }

        /// <summary>
        /// Pattern correlation of a template against the screen window at (x, y): the Pearson correlation of the two
        /// per-pixel colour vectors across R,G,B. 1 is a perfect pattern match.
        /// <para/>
        /// Also returns the least-squares level scale alpha of the centred screen values against the centred template.
        /// </summary>
        public static double CorrelationAt(int[][] needle, int[][] haystack, int x, int y, out double alpha)
        {
            // alpha stays 0 on every early return, including the flat-window case.
            alpha = 0;
            if (needle is null || haystack is null || needle.Length == 0 || haystack.Length == 0)
            {
                return 0;
            }

            var h = needle.Length;
            var w = needle[0].Length;
            // A window reaching off the screen scores 0 rather than throwing, so
            // TryFindFadedNeedle can probe positions past the screen edge.
            if (w == 0 || x < 0 || y < 0 || y + h > haystack.Length || x + w > haystack[0].Length)
            {
                return 0;
            }

            // Counts pixels; each pixel contributes three channel values.
            var n = (double)w * h;

            // One pass for the means, a second for the centred products and energies.
            double sumTr = 0, sumTg = 0, sumTb = 0, sumSr = 0, sumSg = 0, sumSb = 0;
            for (var i = 0; i < h; i++)
            {
                var needleRow = needle[i];
                var haystackRow = haystack[y + i];
                for (var j = 0; j < w; j++)
                {
                    var t = needleRow[j];
                    var s = haystackRow[x + j];
                    sumTr += (t >> 16) & 0xFF;
                    sumTg += (t >> 8) & 0xFF;
                    sumTb += t & 0xFF;
                    sumSr += (s >> 16) & 0xFF;
                    sumSg += (s >> 8) & 0xFF;
                    sumSb += s & 0xFF;
                }
            }

            // Each channel is centred on its own mean, so shifting one channel uniformly leaves
            // the score unchanged; the three channels are then pooled into one dot product and two
            // energies.
            var meanTr = sumTr / n;
            var meanTg = sumTg / n;
            var meanTb = sumTb / n;
            var meanSr = sumSr / n;
            var meanSg = sumSg / n;
            var meanSb = sumSb / n;

            double dot = 0, tEnergy = 0, sEnergy = 0;
            for (var i = 0; i < h; i++)
            {
                var needleRow = needle[i];
                var haystackRow = haystack[y + i];
                for (var j = 0; j < w; j++)
                {
                    var t = needleRow[j];
                    var s = haystackRow[x + j];

                    var tr = ((t >> 16) & 0xFF) - meanTr;
                    var sr = ((s >> 16) & 0xFF) - meanSr;
                    dot += tr * sr;
                    tEnergy += tr * tr;
                    sEnergy += sr * sr;

                    var tg = ((t >> 8) & 0xFF) - meanTg;
                    var sg = ((s >> 8) & 0xFF) - meanSg;
                    dot += tg * sg;
                    tEnergy += tg * tg;
                    sEnergy += sg * sg;

                    var tb = (t & 0xFF) - meanTb;
                    var sb = (s & 0xFF) - meanSb;
                    dot += tb * sb;
                    tEnergy += tb * tb;
                    sEnergy += sb * sb;
                }
            }

            // A flat window (or a degenerate one) carries no information to correlate against.
            if (tEnergy <= 0 || sEnergy <= 0)
            {
                return 0;
            }

            // Example: if every screen channel is 2 times the template channel plus 10, the
            // centred screen values are exactly twice the template's, so alpha is 2 and the
            // correlation is 1. The result always lies between -1 and 1.
            alpha = dot / tEnergy;
            return dot / Math.Sqrt(tEnergy * sEnergy);
        }

        /// <summary>
        /// Searches the square of <paramref name="radius"/> around <paramref name="anchor"/> for the point whose
        /// <see cref="CorrelationAt"/> is highest. Returns false when nothing reaches <paramref name="threshold"/>.
        /// On ties the point scanned last wins.
        /// </summary>
        public static bool TryFindFadedNeedle(int[][] needle, int[][] haystack, Point anchor, int radius, double threshold, out Point point)
        {
            point = Point.Empty;

            // Starting best at threshold accepts only scores at or above it, and >= lets a later
            // equal score replace the point.
            var best = threshold;
            var found = false;

            // Scans (2·radius+1)² positions row by row, each a full two-pass CorrelationAt; radius
            // 3 means 49 windows. A negative radius scans nothing and returns false. Off-screen
            // positions score 0, so they win only when threshold is 0 or less.
            for (var offsetY = anchor.Y - radius; offsetY <= anchor.Y + radius; offsetY++)
            {
                for (var offsetX = anchor.X - radius; offsetX <= anchor.X + radius; offsetX++)
                {
                    // alpha is discarded; only the correlation ranks positions.
                    var correlation = CorrelationAt(needle, haystack, offsetX, offsetY, out _);
                    if (correlation >= best)
                    {
                        best = correlation;
                        point = new Point(offsetX, offsetY);
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Parses a comma separated list of decimal pixel values into a rectangular array shaped [height][width].
        /// </summary>
        public static int[][] ParsePixelArray(string bitmapString, int width, int height)
        {
            // Row i, column j is entry i·width + j, so with width 3, row 1 column 2 is entry 5.
            // The string must hold at least width·height entries; extra entries are ignored.
            var entries = bitmapString.Split(',');
            var twoDBitmap = new int[height][];

            for (var i = 0; i < height; i++)
            {
                twoDBitmap[i] = new int[width];
                var lowerBound = width * i;

                for (var j = 0; j < width; j++)
                {
                    twoDBitmap[i][j] = int.Parse(entries[j + lowerBound], CultureInfo.InvariantCulture);
                }
            }

            return twoDBitmap;
        }

        /// <summary>
        /// Reads a template whose first two entries are width and height, followed by width·height
        /// pixel values in row-major order; both header entries are removed so pixel indexing
        /// starts at 0.
        /// </summary>
        public static int[][] CreatePixelArray(string needle)
        {
            var entries = needle.Split(',').ToList();
            var width = Convert.ToInt32(entries[0]);
            var height = Convert.ToInt32(entries[1]);
            var twoDBitmap = new int[height][];//rows

            for (var i = 0; i < height; i++)
            {
                twoDBitmap[i] = new int[width];
            }

            entries.RemoveAt(0);
            entries.RemoveAt(0);

            for (var i = 0; i < height; i++)
            {
                var lowerBound = width * i;

                for (var j = 0; j < width; j++)
                {
                    twoDBitmap[i][j] = Convert.ToInt32(entries[j + lowerBound]);
                }
            }
            return twoDBitmap;
        }

        /// <summary>
        /// Locks the bitmap as 32-bit ARGB, so each int is one pixel with alpha in the top byte and
        /// red, green, blue below, the layout the scans unpack.
        /// </summary>
        public static int[][] GetPixelArray(Bitmap bitmap)
        {
            var array = new int[bitmap.Height][];
            var bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            for (int i = 0; i < bitmap.Height; i++)
            {
                array[i] = new int[bitmap.Width];
                // Stride is the byte distance between row starts; width ints are copied from each
                // row start into a managed array.
                Marshal.Copy(bitmapData.Scan0 + i * bitmapData.Stride, array[i], 0, array[i].Length);
            }

            // The arrays are independent copies, so they stay valid after the buffer is unlocked.
            bitmap.UnlockBits(bitmapData);

            return array;
        }

        /// <summary>
        /// Exact match anywhere, first hit only; the size check runs before either bitmap is copied
        /// to an array.
        /// </summary>
        public static bool FindBitmap(Bitmap needle, Bitmap haystack)
        {
            if (haystack is null || needle is null)
            {
                return false;
            }

            if (haystack.Width < needle.Width || haystack.Height < needle.Height)
            {
                return false;
            }

            return TryFindNeedle(
                GetPixelArray(haystack),
                GetPixelArray(needle),
                false,
                false,
                out var _);
        }

        public static bool FindBitmap(string needle, Bitmap haystack)
        {
            if (haystack is null || needle is null)
            {
                return false;
            }

            // Only the width and height header is read here, for the size check; CreatePixelArray
            // splits and parses the whole string again.
            var entries = needle.Split(',');
            var width = Convert.ToInt32(entries[0]);
            var height = Convert.ToInt32(entries[1]);

            if (haystack.Width < width || haystack.Height < height)
            {
                return false;
            }

            return TryFindNeedle(
                GetPixelArray(haystack),
                CreatePixelArray(needle),
                false,
                false,
                out var _);
        }

        /// <summary>
        /// Copies the screen once, then uses the grid overload.
        /// </summary>
        public static bool FindBitmap(ImageElement imageElement, Bitmap haystack)
        {
            if (haystack is null)
            {
                return false;
            }

            return FindBitmap(imageElement, GetPixelArray(haystack));
        }

        /// <summary>
        /// Exact search with the element's cached template; the size check uses the element's
        /// stated Width and Height.
        /// </summary>
        public static bool FindBitmap(ImageElement imageElement, int[][] haystackArray)
        {
            if (haystackArray is null || imageElement is null)
            {
                return false;
            }

            var haystackHeight = haystackArray.Length;
            var haystackWidth = haystackHeight > 0 ? haystackArray[0].Length : 0;

            if (haystackWidth < imageElement.Width || haystackHeight < imageElement.Height)
            {
                return false;
            }

            return TryFindNeedle(
                haystackArray,
                imageElement.GetPixelArray(),
                false,
                false,
                out var _);
        }

        /// <summary>
        /// point is Point.Empty whenever false is returned.
        /// </summary>
        public static bool FindBitmapPoint(ImageElement imageElement, Bitmap haystack, out Point point, bool pixelCheck = false)
        {
            if (haystack is null)
            {
                point = Point.Empty;
                return false;
            }

            return FindBitmapPoint(imageElement, GetPixelArray(haystack), out point, pixelCheck);
        }

        /// <summary>
        /// Returns the top-left of the first match in row-major order; pixelCheck switches from
        /// exact equality to the per-channel ChannelTolerance.
        /// </summary>
        public static bool FindBitmapPoint(ImageElement imageElement, int[][] haystackArray, out Point point, bool pixelCheck = false)
        {
            point = Point.Empty;

            if (haystackArray is null || imageElement is null)
            {
                return false;
            }

            var haystackHeight = haystackArray.Length;
            var haystackWidth = haystackHeight > 0 ? haystackArray[0].Length : 0;

            if (haystackWidth < imageElement.Width || haystackHeight < imageElement.Height)
            {
                return false;
            }

            return TryFindNeedle(
                haystackArray,
                imageElement.GetPixelArray(),
                pixelCheck,
                false,
                out point);
        }

        /// <summary>
        /// Unlike the other overloads this reports the last match in row-major order. The incoming
        /// value of point is never read: every path overwrites it, with Point.Empty when nothing
        /// matches.
        /// </summary>
        public static bool FindBitmapPoint(Bitmap needle, Bitmap haystack, ref Point point)
        {
            if (haystack is null || needle is null)
            {
                point = Point.Empty;
                return false;
            }

            return TryFindNeedle(
                GetPixelArray(haystack),
                GetPixelArray(needle),
                false,
                true,
                out point);
        }
    }
}
