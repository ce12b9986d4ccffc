/*
 * Builds a 301-entry color lookup table from twelve linear gradients and renders it as a 301×10
 * strip bitmap, one column per entry. Initialize fills LUT through GenerateColors, then packs each
 * entry into a BGRX byte buffer repeated down every row, and copies that buffer into the bitmap.
 * LUT stays public, so other code can index it once Initialize has run.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace FenveZa.Lib
{
    public class ColorBar
    {
        /// <summary>
        /// Entries run from 0 to 300, and the twelve 25-step segments in Initialize end exactly at
        /// the last index.
        /// </summary>
        public const int nColors = 301;
        public const int ScaleWidth = nColors;
        public const int ScaleHeight = 10;
        public System.Drawing.Color[] LUT;
        public System.Drawing.Bitmap Bmp;
        public System.Drawing.Imaging.BitmapData BD;
        public System.Drawing.Rectangle Rect;
        /// <summary>
        /// Pixel bytes for Bmp, 4 per pixel in blue, green, red, unused order, row-major with
        /// ScaleWidth pixels per row.
        /// </summary>
        public byte[] XRGB;
        public bool fRev;

        public System.Drawing.Bitmap Initialize(bool f)
        {
            int i;
            fRev = f;

            LUT = new System.Drawing.Color[nColors];
            for (i = 0; i < LUT.Length; i++)
            {
                LUT[i] = System.Drawing.Color.FromArgb(0, 0, 0);
            }

            // Each segment is written from its start index to its end index inclusive, so a shared
            // boundary entry is written twice with the same color and every entry from 0 to 300 is
            // covered.
            GenerateColors(0, System.Drawing.Color.White, 25, System.Drawing.Color.Red);
            GenerateColors(25, System.Drawing.Color.Red, 50, System.Drawing.Color.DeepPink);
            GenerateColors(50, System.Drawing.Color.DeepPink, 75, System.Drawing.Color.DarkOrange);
            GenerateColors(75, System.Drawing.Color.DarkOrange, 100, System.Drawing.Color.Yellow);
            GenerateColors(100, System.Drawing.Color.Yellow, 125, System.Drawing.Color.Green);
            GenerateColors(125, System.Drawing.Color.Green, 150, System.Drawing.Color.DarkGreen);
            GenerateColors(150, System.Drawing.Color.DarkGreen, 175, System.Drawing.Color.DeepSkyBlue);
            GenerateColors(175, System.Drawing.Color.DeepSkyBlue, 200, System.Drawing.Color.Blue);
            GenerateColors(200, System.Drawing.Color.Blue, 225, System.Drawing.Color.DarkBlue);
            GenerateColors(225, System.Drawing.Color.DarkBlue, 250, System.Drawing.Color.Violet);
            GenerateColors(250, System.Drawing.Color.Violet, 275, System.Drawing.Color.LightGray);
            GenerateColors(275, System.Drawing.Color.LightGray, 300, System.Drawing.Color.Black);
            // Generate Scales
            XRGB = new byte[ColorBar.nColors * 4 * ScaleHeight];
            int k;
            for (int x = 0; x < ColorBar.nColors; x++)
            {
                byte r = LUT[x].R;
                byte g = LUT[x].G;
                byte b = LUT[x].B;
                for (int y = 0; y < ScaleHeight; y++)
                {
                    // A row is ScaleWidth*4 = 1204 bytes, which matches the stride of a 32-bit
                    // bitmap, so the whole buffer can be copied in one block.
                    k = 4 * (x + y * ScaleWidth);
                    XRGB[k] = b;
                    XRGB[k + 1] = g;
                    XRGB[k + 2] = r;
                    XRGB[k + 3] = 0;
                }
            }
            Rect = new System.Drawing.Rectangle(0, 0, ScaleWidth, ScaleHeight);
            Bmp = new System.Drawing.Bitmap(ScaleWidth, ScaleHeight, PixelFormat.Format32bppRgb);
            BD = Bmp.LockBits(Rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            Marshal.Copy(XRGB, 0, BD.Scan0, XRGB.Length);
            Bmp.UnlockBits(BD);
            // The flip mirrors only the finished image; LUT keeps its original order.
            if (fRev)
            {
                Bmp.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);
            }
            return Bmp;
        }
        public void GenerateColors(int i1, System.Drawing.Color C1, int i2, System.Drawing.Color C2)
        {
            int i;
            float a, r, g, b, arate, rrate, grate, brate, fRate;
            // Each step adds 1/(i2-i1) of the difference, so the running value reaches C2 at i2.
            // Example: White to Red over 0..25 gives a green step of -255/25 = -10.2, so entry 1
            // has green 244.8.
            fRate = 1.0f / (i2 - i1);
            a = C1.A;
            r = C1.R;
            g = C1.G;
            b = C1.B;
            arate = (C2.A - a) * fRate;
            rrate = (C2.R - r) * fRate;
            grate = (C2.G - g) * fRate;
            brate = (C2.B - b) * fRate;
            for (i = i1; i <= i2; i++)
            {
                // The casts truncate the fraction, so 244.8 is stored as 244.
                LUT[i] = System.Drawing.Color.FromArgb((Int32)a, (Int32)r, (Int32)g, (Int32)b);
                a = a + arate;
                r = r + rrate;
                g = g + grate;
                b = b + brate;
            }
        }
    }
}
