/*
 * Tests of the public calls of ImageHelper and ImageElement, on small grids and bitmaps built
 * in code: one test a job, then the rules and error paths those jobs rest on.
 */
using NativeMethods;
using NativeMethods.Entities;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Xunit;

namespace NativeMethods.Tests
{
    /// <summary>
    /// Each test builds its screen from Screen, so every pixel holds a distinct column and row in
    /// its red and green bytes, and an edited copy of a window therefore matches nowhere else.
    /// </summary>
    public class ImageHelperTests
    {
        /// <summary>
        /// 0xFF000000 is above int.MaxValue, so unchecked turns it into a negative int; OR-ing it
        /// into a pixel sets its alpha byte to 255.
        /// </summary>
        private const int Opaque = unchecked((int)0xFF000000);

        /// <summary>
        /// A screen whose pixels all differ: red counts columns, green rows, and blue is uneven,
        /// so no two windows correlate fully.
        /// </summary>
        private static int[][] Screen(int width, int height) =>
            Enumerable.Range(0, height)
                .Select(y => Enumerable.Range(0, width).Select(x => Opaque | (x * 20) << 16 | (y * 20) << 8 | (x * x * 7 + y * y * 11 + x * y * 5) % 200).ToArray())
                .ToArray();

        /// <summary>
        /// Skip and Take copy a height-row, width-column window whose top-left is column x, row y;
        /// a window past the edge comes back short instead of throwing. For example, (5, 3, 3, 3)
        /// on an 8×6 screen copies columns 5–7 and rows 3–5.
        /// </summary>
        private static int[][] Cut(int[][] grid, int x, int y, int width, int height) =>
            grid.Skip(y).Take(height).Select(row => row.Skip(x).Take(width).ToArray()).ToArray();

        /// <summary>
        /// Overwrites the grid in place, so a test can plant extra copies of a template; a part
        /// that runs past the grid's edge throws.
        /// </summary>
        private static void Paste(int[][] grid, int[][] part, int x, int y)
        {
            for (var i = 0; i < part.Length; i++)
            {
                Array.Copy(part[i], 0, grid[y + i], x, part[i].Length);
            }
        }

        /// <summary>
        /// Width comes from the first row, so all rows must be as long as it; the Argb format keeps
        /// each int's alpha byte through Color.FromArgb.
        /// </summary>
        private static Bitmap ToBitmap(int[][] grid)
        {
            var bitmap = new Bitmap(grid[0].Length, grid.Length, PixelFormat.Format32bppArgb);
            for (var y = 0; y < grid.Length; y++)
            {
                for (var x = 0; x < grid[0].Length; x++)
                {
                    bitmap.SetPixel(x, y, Color.FromArgb(grid[y][x]));
                }
            }

            return bitmap;
        }

        /// <summary>
        /// BitmapString lists the grid row by row, the layout ParsePixelArray reads back; x and y
        /// are the stored position that AnchoredDistance checks.
        /// </summary>
        private static ImageElement Element(int[][] template, int x = 0, int y = 0) => new ImageElement
        {
            Width = template[0].Length,
            Height = template.Length,
            X = x,
            Y = y,
            BitmapString = string.Join(",", template.SelectMany(row => row)),
        };

        [Fact]
        public void GetPixelArray_GivesOneArgbIntAPixelRowByRow()
        {
            // Setting pixels off the diagonal means a grid indexed [column][row] would fail both
            // asserts.
            var bitmap = new Bitmap(2, 2, PixelFormat.Format32bppArgb);
            bitmap.SetPixel(1, 0, Color.FromArgb(255, 1, 2, 3));
            bitmap.SetPixel(0, 1, Color.FromArgb(255, 4, 5, 6));

            var grid = ImageHelper.GetPixelArray(bitmap);

            Assert.Equal(2, grid.Length);
            Assert.Equal(unchecked((int)0xFF010203), grid[0][1]);
            Assert.Equal(unchecked((int)0xFF040506), grid[1][0]);
        }

        [Fact]
        public void ParsePixelArray_IsRowMajor_AndConvertDecimalToRGBSplitsChannels()
        {
            // Width 3 and height 2 take six values, so the trailing 99 ends up in neither row.
            var grid = ImageHelper.ParsePixelArray("0,1,2,3,4,5,99", 3, 2);

            Assert.Equal(new[] { 0, 1, 2 }, grid[0]);
            Assert.Equal(new[] { 3, 4, 5 }, grid[1]);

            // 16711935 is 0xFF00FF, so red is taken from bits 16–23 and blue from the lowest byte:
            // (255, 0, 255).
            ImageHelper.ConvertDecimalToRGB(16711935, out var r, out var g, out var b);
            Assert.Equal((255, 0, 255), (r, g, b));
        }

        [Fact]
        public void ImageElementGetPixelArray_ParsesAgainAfterBitmapStringIsSet()
        {
            var element = new ImageElement { Width = 2, Height = 1, BitmapString = "1,2" };
            Assert.Equal(new[] { 1, 2 }, element.GetPixelArray()[0]);

            // Whatever grid the first call kept must not be returned once the string changes.
            element.BitmapString = "3,4";

            Assert.Equal(new[] { 3, 4 }, element.GetPixelArray()[0]);
        }

        [Fact]
        public void ImageElementGetPixelArray_KeepsNoGridOfAStringReplacedWhileItWasParsed()
        {
            // A long tail makes the split slow, so the string is set again while the old one is parsed.
            var element = new ImageElement { Width = 1, Height = 1, BitmapString = "1" + string.Concat(Enumerable.Repeat(",0", 4_000_000)) };
            // The event lets the sleep start only after the task runs; 20 ms makes it likely that
            // the old string is still being split when "2" is set, but does not force it.
            var started = new System.Threading.ManualResetEventSlim();
            var parsing = System.Threading.Tasks.Task.Run(() => { started.Set(); element.GetPixelArray(); });
            started.Wait();
            System.Threading.Thread.Sleep(20);

            element.BitmapString = "2";
            parsing.Wait();

            // A parse of the old string that finishes late must not leave its first value, 1,
            // behind.
            Assert.Equal(2, element.GetPixelArray()[0][0]);
        }

        [Fact]
        public void FindBitmap_Bitmaps_FindsAnExactCopy()
        {
            var screen = Screen(8, 6);

            // The window at (5, 3) touches the right and bottom edges, so the search must reach
            // offsets 8−3 and 6−3.
            Assert.True(ImageHelper.FindBitmap(ToBitmap(Cut(screen, 5, 3, 3, 3)), ToBitmap(screen)));
        }

        [Fact]
        public void FindBitmap_Bitmaps_FalseWhenAbsentLargerThanScreenOrNull()
        {
            var screen = Screen(8, 6);
            var absent = Cut(screen, 2, 2, 3, 2);
            // Flipping the lowest blue bit of one pixel leaves a window that occurs nowhere on the
            // screen.
            absent[0][2] ^= 1;

            Assert.False(ImageHelper.FindBitmap(ToBitmap(absent), ToBitmap(screen)));
            // A template wider than the screen gives false rather than an exception.
            Assert.False(ImageHelper.FindBitmap(ToBitmap(Screen(9, 2)), ToBitmap(screen)));
            Assert.False(ImageHelper.FindBitmap((Bitmap)null, ToBitmap(screen)));
        }

        [Fact]
        public void FindBitmap_String_FindsAWidthHeightTemplate()
        {
            var screen = Screen(8, 6);
            var pixels = Cut(screen, 4, 1, 2, 3).SelectMany(row => row).ToArray();

            // The string starts with width 2, then height 3, then the six pixels row by row.
            Assert.True(ImageHelper.FindBitmap("2,3," + string.Join(",", pixels), ToBitmap(screen)));
            // Index 5 is the last pixel, row 2, column 1.
            pixels[5] ^= 1;
            Assert.False(ImageHelper.FindBitmap("2,3," + string.Join(",", pixels), ToBitmap(screen)));
        }

        [Fact]
        public void FindBitmap_Element_FindsItsTemplateInABitmapAndAGrid()
        {
            var screen = Screen(8, 6);
            var element = Element(Cut(screen, 3, 2, 4, 2));

            Assert.True(ImageHelper.FindBitmap(element, ToBitmap(screen)));
            Assert.True(ImageHelper.FindBitmap(element, screen));
            // The three-row cut keeps rows 0–2, but the template needs rows 2–3, so it no longer
            // fits.
            Assert.False(ImageHelper.FindBitmap(element, Cut(screen, 0, 0, 8, 3)));
        }

        [Fact]
        public void FindBitmapPoint_Element_GivesTheFirstMatchInRowMajorOrder()
        {
            var screen = Screen(10, 8);
            var template = Cut(screen, 1, 1, 2, 2);
            // With the original at (1, 1) there are three copies; (6, 0) is first because row 0 is
            // scanned before row 1, although column 1 is less than 6.
            Paste(screen, template, 6, 0);
            Paste(screen, template, 0, 5);

            Assert.True(ImageHelper.FindBitmapPoint(Element(template), ToBitmap(screen), out var point));
            Assert.Equal(new Point(6, 0), point);
        }

        [Fact]
        public void FindBitmapPoint_Element_ExactComparesTheTopByteWhilePixelCheckAllowsSevenPerChannel()
        {
            var screen = Screen(6, 4);
            var template = Cut(screen, 3, 1, 2, 2);
            var element = Element(template);

            // Clearing bit 31 drops alpha from 0xFF to 0x7F: the exact search fails, so it
            // compares alpha. pixelCheck still finds the window, so the 0x80 alpha gap is not
            // among the channels it compares.
            var alphaOff = screen.Select(row => row.Select(v => v & 0x7FFFFFFF).ToArray()).ToArray();
            Assert.False(ImageHelper.FindBitmapPoint(element, alphaOff, out var point));
            Assert.Equal(Point.Empty, point);
            Assert.True(ImageHelper.FindBitmapPoint(element, alphaOff, out point, pixelCheck: true));
            Assert.Equal(new Point(3, 1), point);

            // Pixel (4, 2) lies inside the window at (3, 1); red goes from 80 to 87 with no carry.
            // One more step, a difference of 8, fails, so 7 is the largest allowed difference.
            screen[2][4] += 7 << 16;
            Assert.True(ImageHelper.FindBitmapPoint(element, screen, out point, pixelCheck: true));
            screen[2][4] += 1 << 16;
            Assert.False(ImageHelper.FindBitmapPoint(element, screen, out point, pixelCheck: true));
            Assert.Equal(Point.Empty, point);
        }

        [Fact]
        public void FindBitmapPoint_Bitmaps_GivesTheLastMatchOrEmpty()
        {
            var screen = Screen(10, 8);
            var template = Cut(screen, 7, 6, 2, 2);
            // This gives two copies; the ref search returns (7, 6), the one scanned later, and the
            // incoming (3, 3) is not kept.
            Paste(screen, template, 1, 1);
            var point = new Point(3, 3);

            Assert.True(ImageHelper.FindBitmapPoint(ToBitmap(template), ToBitmap(screen), ref point));
            Assert.Equal(new Point(7, 6), point);

            // A failed search resets point to Empty instead of leaving (7, 6).
            template[0][0] ^= 1;
            Assert.False(ImageHelper.FindBitmapPoint(ToBitmap(template), ToBitmap(screen), ref point));
            Assert.Equal(Point.Empty, point);
        }

        [Fact]
        public void AnchoredDistance_IsTheMeanWorstChannelDifferenceAtTheStoredPosition()
        {
            var screen = Screen(6, 4);
            var template = Cut(screen, 2, 1, 2, 2);
            Assert.Equal(0, ImageHelper.AnchoredDistance(Element(template, 2, 1), screen, 10));

            // The worst channel difference of pixel (0, 0) is 8 (green), and the other three
            // pixels give 0, so the mean over four pixels is 8 / 4 = 2.
            template[0][0] += 3 << 16 | 8 << 8;
            Assert.Equal(2, ImageHelper.AnchoredDistance(Element(template, 2, 1), screen, 10));
        }

        [Fact]
        public void AnchoredDistance_IsMaxValueOffScreenOrPastTheCutoff()
        {
            var screen = Screen(6, 4);
            var template = Cut(screen, 2, 1, 2, 2);
            // Blue goes from 49 to 57, so the mean difference is 8 / 4 = 2.
            template[0][0] += 8;

            // At x 5 the two-column template runs past the six-column screen.
            Assert.Equal(double.MaxValue, ImageHelper.AnchoredDistance(Element(template, 5, 1), screen, 10));
            Assert.Equal(double.MaxValue, ImageHelper.AnchoredDistance(Element(template, -1, 0), screen, 10));
            // The mean of 2 exceeds the cutoff of 1.9, so MaxValue is returned instead of 2.
            Assert.Equal(double.MaxValue, ImageHelper.AnchoredDistance(Element(template, 2, 1), screen, 1.9));
        }

        [Fact]
        public void CorrelationAt_IsOneWithAlphaTwoForAScaledWindow_AndZeroForAFlatOrOffScreenOne()
        {
            // Scaled maps each channel c to 2c + 10: a pure gain of 2 plus an offset, giving
            // correlation 1 and alpha 2. The largest channel, 34, becomes 78, so no channel
            // overflows.
            var template = new[] { new[] { 0x010203, 0x0A0B0C }, new[] { 0x202122, 0x050607 } };
            var haystack = new int[3][];
            haystack[0] = new[] { 0, 0, 0 };
            haystack[1] = new[] { 0 }.Concat(template[0].Select(Scaled)).ToArray();
            haystack[2] = new[] { 0 }.Concat(template[1].Select(Scaled)).ToArray();

            Assert.Equal(1, ImageHelper.CorrelationAt(template, haystack, 1, 1, out var alpha), 9);
            Assert.Equal(2, alpha, 9);
            // A flat window has no variance, so both results are 0 instead of a division by zero.
            Assert.Equal(0, ImageHelper.CorrelationAt(template, new[] { new[] { 7, 7 }, new[] { 7, 7 } }, 0, 0, out alpha));
            Assert.Equal(0, alpha);
            // At column 2 the two-column window runs past the three-column haystack.
            Assert.Equal(0, ImageHelper.CorrelationAt(template, haystack, 2, 1, out _));

            static int Scaled(int v) =>
                ((v >> 16 & 0xFF) * 2 + 10) << 16 | ((v >> 8 & 0xFF) * 2 + 10) << 8 | (v & 0xFF) * 2 + 10;
        }

        [Fact]
        public void TryFindFadedNeedle_FindsAFadedCopyNearTheAnchorOrFalse()
        {
            var screen = Screen(10, 8);
            var template = Cut(screen, 5, 4, 3, 3);
            // Masking with 0xFEFEFE clears each channel's low bit so the shift halves every
            // channel without carrying into the next one; it also drops alpha.
            var faded = template.Select(row => row.Select(v => (v & 0xFEFEFE) >> 1).ToArray()).ToArray();
            Paste(screen, faded, 2, 2);

            Assert.True(ImageHelper.TryFindFadedNeedle(template, screen, new Point(2, 2), 2, 0.99, out var point));
            Assert.Equal(new Point(2, 2), point);
            // Neither the faded copy at (2, 2) nor the unchanged original at (5, 4) lies within
            // one step of (7, 1).
            Assert.False(ImageHelper.TryFindFadedNeedle(template, screen, new Point(7, 1), 1, 0.99, out point));
            Assert.Equal(Point.Empty, point);
        }
    }
}
