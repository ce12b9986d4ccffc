/*
 * Checks FrameFilter and ColorBar against small pictures whose filtered values can be worked out
 * by hand: uniform colours, vertical stripes, and bands that are quadratic in x and y. Most tests
 * build a picture with Picture or Stripes and filter it through Filtered. They then call one
 * display or analysis method and read back pixels of the PictureBox it fills, using Rgb. Pixels
 * are indexed x + width·y, and the border the window cannot cover is never filtered. Some tests
 * set the bands to hand-made arrays instead of filtering.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace FenveZa.Lib.Tests
{
    public class FrameFilterTests
    {
        // A picture drawn pixel by pixel, in a PictureBox as a caller hands it.
        static PictureBox Picture(int w, int h, Func<int, int, Color> f)
        {
            var bmp = new Bitmap(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    bmp.SetPixel(x, y, f(x, y));
            return new PictureBox { Image = bmp };
        }

        // Three rows of vertical stripes: with a 3×3 window the filter gives back each interior pixel (row 1).
        static PictureBox Stripes(params Color[] c)
        {
            return Picture(c.Length, 3, (x, y) => c[x]);
        }

        /// <summary>
        /// Runs the same order as the example program: SetLUT fills Scale, which the shaded relief
        /// reads, then Initialize sizes the buffers before SpaceFilter fills them.
        /// </summary>
        static FrameFilter Filtered(PictureBox pb, int nPixels)
        {
            var ff = new FrameFilter();
            ff.SetLUT(new PictureBox());
            ff.Initialize(pb, nPixels);
            ff.SpaceFilter(pb);
            return ff;
        }

        /// <summary>
        /// Formats a pixel as "R,G,B", so each assert compares all three bands in one string and a
        /// failure shows them together.
        /// </summary>
        static string Rgb(Image img, int x, int y)
        {
            Color c = ((Bitmap)img).GetPixel(x, y);
            return c.R + "," + c.G + "," + c.B;
        }

        [Fact]
        public void ColorBarRunsFromWhiteToBlackAndReverses()
        {
            var ff = new FrameFilter();
            var sc = new PictureBox();
            ff.SetLUT(sc);
            Assert.Equal(new Size(301, 10), sc.Image.Size);
            Assert.Equal(301, ff.Scale.LUT.Length);
            Assert.Equal("255,255,255", Rgb(sc.Image, 0, 0));
            Assert.Equal("255,0,0", Rgb(sc.Image, 25, 9));
            Assert.Equal("0,0,0", Rgb(sc.Image, 300, 5));
            // The reversed bar mirrors the forward one: column x shows what the forward bar shows
            // at 300 - x, so red moves from 25 to 275.
            var rev = new ColorBar().Initialize(true);
            Assert.Equal("0,0,0", Rgb(rev, 0, 0));
            Assert.Equal("255,0,0", Rgb(rev, 275, 0));
            Assert.Equal("255,255,255", Rgb(rev, 300, 0));
        }

        [Fact]
        public void InitializeSizesTheBuffersAndFitsTheWindow()
        {
            var ff = new FrameFilter();
            // Asking for a 6-pixel window on a picture 5 high gives a 5-pixel window, as n shows.
            ff.Initialize(Picture(7, 5, (x, y) => Color.Gray), 6);
            Assert.Equal(5, ff.n);
            Assert.Equal(35, ff.Nxy);
            Assert.Equal(35, ff.B.Length);
            Assert.Equal(35, ff.N.Length);
            // The last pixel's normal already has Z = 1 right after Initialize, before any
            // filtering.
            Assert.Equal(1.0, ff.N[34].Z);
            // Over the 5×5 window: Σu² = 50, Σu⁴ = 170, Σu²v² = 100, 25 pixels.
            Assert.Equal(1.0 / 50, ff.Bx, 12);
            Assert.Equal(1.0 / 50, ff.By, 12);
            // The fitted centre value of a constant is that constant; of x² or y² it is 0.
            Assert.Equal(1, ff.B31 * 50 + ff.B32 * 50 + ff.B33 * 25, 9);
            // With f = u² over the window, Σu²f = 170, Σv²f = 100 and Σf = 50; the same sums with
            // u and v swapped give the next line.
            Assert.Equal(0, ff.B31 * 170 + ff.B32 * 100 + ff.B33 * 50, 9);
            Assert.Equal(0, ff.B31 * 100 + ff.B32 * 170 + ff.B33 * 50, 9);
        }

        [Fact]
        public void SpaceFilterGivesBackQuadraticBandsWithTheirNormalsAndColourVectors()
        {
            var pb = Picture(9, 9, (x, y) => Color.FromArgb(100 + x * y, 2 * x + 3 * y + 20, x * x + y * y + 2 * x + 10));
            var ff = Filtered(pb, 5);
            // With a 5-pixel window only x and y from 2 to 6 have a full window, and there a
            // quadratic fit gives each band back exactly.
            for (int y = 2; y < 7; y++)
                for (int x = 2; x < 7; x++)
                {
                    int k = x + 9 * y;
                    double r = 100 + x * y, g = 2 * x + 3 * y + 20, b = x * x + y * y + 2 * x + 10;
                    Assert.Equal(r, ff.R[k], 9);
                    Assert.Equal(g, ff.G[k], 9);
                    Assert.Equal(b, ff.B[k], 9);
                    Assert.Equal(0.299 * r + 0.587 * g + 0.114 * b, ff.Y[k], 9);
                    // Gradient of Y from the band derivatives ∂r/∂x = y, ∂g/∂x = 2 and ∂b/∂x = 2x
                    // + 2; at (2, 2), dx = 0.598 + 1.174 + 0.684 = 2.456.
                    double dx = 0.299 * y + 0.587 * 2 + 0.114 * (2 * x + 2);
                    double dy = 0.299 * x + 0.587 * 3 + 0.114 * 2 * y;
                    double len = Math.Sqrt(dx * dx + dy * dy + 1);
                    // The normal is (-dx, -dy, 1) divided by its length, the normal of Y taken as
                    // a height field.
                    Assert.Equal(-dx / len, ff.N[k].X, 9);
                    Assert.Equal(-dy / len, ff.N[k].Y, 9);
                    Assert.Equal(1 / len, ff.N[k].Z, 9);
                    // Before any display call, C is the colour divided by its own length.
                    len = Math.Sqrt(r * r + g * g + b * b);
                    Assert.Equal(r / len, ff.C[k].X, 9);
                    Assert.Equal(g / len, ff.C[k].Y, 9);
                    Assert.Equal(b / len, ff.C[k].Z, 9);
                }
        }

        [Fact]
        public void ChannelViewsShowOneBand()
        {
            var ff = Filtered(Picture(5, 5, (x, y) => Color.FromArgb(200, 120, 40)), 3);
            var view = new PictureBox();
            ff.DisplayBlue(view);
            // Each channel view keeps one band and zeroes the other two.
            Assert.Equal("0,0,40", Rgb(view.Image, 2, 2));
            ff.DisplayGreen(view);
            Assert.Equal("0,120,0", Rgb(view.Image, 2, 2));
            ff.DisplayRed(view);
            Assert.Equal("200,0,0", Rgb(view.Image, 2, 2));
        }

        [Fact]
        public void IntensityWeighsTheBandsAndShowsThemGrey()
        {
            var ff = Filtered(Picture(5, 5, (x, y) => Color.FromArgb(200, 100, 50)), 3);
            ff.GetIntensity();
            // 0.299·200 + 0.587·100 + 0.114·50 = 124.2, which shows as grey 124.
            Assert.Equal(0.299 * 200 + 0.587 * 100 + 0.114 * 50, ff.Y[12], 9);
            var view = new PictureBox();
            ff.DisplayIntensity(ref ff.Y, view);
            Assert.Equal("124,124,124", Rgb(view.Image, 2, 2));
        }

        [Fact]
        public void ViewsClampValuesTo0To255()
        {
            var ff = new FrameFilter();
            // SpaceFilter is not run here; the bands are set by hand, each with Nxy = 3 entries.
            ff.Initialize(Picture(3, 1, (x, y) => Color.Black), 3);
            var view = new PictureBox();
            ff.R = new double[] { 300, -20, 7 };
            ff.DisplayRed(view);
            Assert.Equal("255,0,0", Rgb(view.Image, 0, 0));
            Assert.Equal("0,0,0", Rgb(view.Image, 1, 0));
            var data = new double[] { -5, 260, 7 };
            ff.DisplayIntensity(ref data, view);
            Assert.Equal("0,0,0", Rgb(view.Image, 0, 0));
            Assert.Equal("255,255,255", Rgb(view.Image, 1, 0));
            // The cut shows a pixel's clamped R, G and B where its data lies above the threshold:
            // -5 gives black, 260 gives 0,255,0 from R -20, G 999 and B -3, and 7 gives 7,0,0.
            ff.G = new double[] { -1, 999, 0 };
            ff.B = new double[] { 256, -3, 0 };
            ff.CutByBandDifference(ref data, 0, view);
            Assert.Equal("0,0,0", Rgb(view.Image, 0, 0));
            Assert.Equal("0,255,0", Rgb(view.Image, 1, 0));
            Assert.Equal("7,0,0", Rgb(view.Image, 2, 0));
        }

        [Fact]
        public void ShadedReliefOfAFlatPictureFollowsTheLightingFormula()
        {
            var ff = Filtered(Picture(5, 5, (x, y) => Color.FromArgb(90, 90, 90)), 3);
            var view = new PictureBox();
            ff.DisplayNormalVector(view);
            // Y is 90 here, so the base colour is LUT entry 165: the scale is indexed backwards
            // against intensity.
            Color a = ff.Scale.LUT[255 - (int)ff.Y[12]];
            // Normal (0, 0, 1), light (1, -1, 1)/√3: diffuse K2/√3; reflection (-1, 1, 1)/√3 gives the camera a highlight.
            double specular = Lighting.K3 * (float)Math.Pow(1 / Math.Sqrt(3), 5) * 0.5;
            // Each band of the base colour is scaled by K1 and added to the diffuse and specular
            // terms; the sum is capped at 1 and multiplied by 255.
            Func<byte, int> shade = c => (byte)(Math.Min(1, Lighting.K1 * c + Lighting.K2 / Math.Sqrt(3) + specular) * 255);
            Assert.Equal(shade(a.R) + "," + shade(a.G) + "," + shade(a.B), Rgb(view.Image, 2, 2));
        }

        [Fact]
        public void ColourVectorViewScalesEachColourAndPlacesItOnTheMap()
        {
            var red = Color.FromArgb(255, 0, 0);
            var brown = Color.FromArgb(100, 50, 25);
            var ff = Filtered(Stripes(red, red, Color.FromArgb(128, 128, 128), Color.FromArgb(0, 0, 255), brown, brown), 3);
            var view = new PictureBox();
            ff.DisplayColorVector(view);
            // DisplayColorVector scales each colour so its largest band is 255; brown (100, 50,
            // 25) at index 10 becomes (255, 127.5, 63.75).
            Assert.Equal("255,0,0", Rgb(view.Image, 1, 1));
            Assert.Equal("0,0,255", Rgb(view.Image, 3, 1));
            Assert.Equal(255, ff.C[10].X, 9);
            Assert.Equal(127.5, ff.C[10].Y, 9);
            Assert.Equal(63.75, ff.C[10].Z, 9);
            // Cv is 260 plus the X and Y of the scaled colour turned by MatrixRotate. Blue (0, 0,
            // 255) gives 260 - 255/√6 = 155.9 and 260 - 255/√2 = 79.7; grey lands on the centre
            // (260, 260).
            double[,] cv = { { 468.2, 260 }, { 260, 260 }, { 155.9, 79.7 }, { 390.1, 305.1 } };
            for (int x = 1; x <= 4; x++)
            {
                Assert.Equal(cv[x - 1, 0], ff.Cv[x + 6].X, 1);
                Assert.Equal(cv[x - 1, 1], ff.Cv[x + 6].Y, 1);
            }
            // The border is never filtered: a black pixel has no colour vector and sits at the map's centre.
            Assert.Equal("0,0,0", Rgb(view.Image, 0, 1));
            Assert.Equal(260, ff.Cv[6].X);
            Assert.Equal(260, ff.Cv[6].Y);
        }

        [Fact]
        public void ColourMapDrawsEachColourAtItsPlaceOverTheWedgeAndAxes()
        {
            var purple = Color.FromArgb(200, 60, 120);
            var blue = Color.FromArgb(0, 0, 255);
            var ff = Filtered(Stripes(blue, blue, purple, purple), 3);
            // CreateColorMap draws from C and Cv, so DisplayColorVector must fill and scale them
            // first.
            ff.DisplayColorVector(new PictureBox());
            var map = new PictureBox();
            ff.CreateColorMap(ref ff.C, ref ff.Cv, ref map);
            Assert.Equal(new Size(520, 520), map.Image.Size);
            Assert.Equal("0,0,255", Rgb(map.Image, 155, 79));
            string scaled = (int)ff.C[6].X + "," + (int)ff.C[6].Y + "," + (int)ff.C[6].Z;     // 255, 76.5, 153
            Assert.Equal(scaled, Rgb(map.Image, (int)ff.Cv[6].X, (int)ff.Cv[6].Y));
            // Purple scaled by 255/200 turns to X = (510 - 76.5 - 153)/√6 = 114.5 and Y = (76.5 -
            // 153)/√2 = -54.1, placed at 374 and 205.
            Assert.Equal(374, (int)ff.Cv[6].X);
            Assert.Equal(205, (int)ff.Cv[6].Y);
            // Points away from the data show the map's own drawing: 224,255,255 and 169,169,169 at
            // these two places, and white on the lines through the centre.
            Assert.Equal("224,255,255", Rgb(map.Image, 500, 300));
            Assert.Equal("169,169,169", Rgb(map.Image, 100, 400));
            Assert.Equal("255,255,255", Rgb(map.Image, 10, 260));
            Assert.Equal("255,255,255", Rgb(map.Image, 260, 500));
        }

        [Fact]
        public void CutByColorVectorKeepsTheRegionsColourAndBlacksTheRest()
        {
            var red = Color.FromArgb(200, 0, 0);
            var green = Color.FromArgb(0, 200, 0);
            var ff = Filtered(Stripes(red, red, red, green, green), 3);
            var view = new PictureBox();
            // The one-pixel region covers a red pixel. The other interior red pixel keeps its
            // colour, green turns black, and the border pixel (0, 1), never filtered, shows black.
            ff.CutByColorVector(new Rectangle(1, 1, 1, 1), 0.5, view);
            Assert.Equal("200,0,0", Rgb(view.Image, 2, 1));
            Assert.Equal("0,0,0", Rgb(view.Image, 3, 1));
            Assert.Equal("0,0,0", Rgb(view.Image, 0, 1));
        }

        [Fact]
        public void BandDifferenceFitsAOnBLeavingSaturatedValuesOutAndCuts()
        {
            var ff = Filtered(Picture(6, 4, (x, y) => Color.FromArgb(200, 100, 50)), 3);
            double[] a = new double[24], b = new double[24], delt = new double[24], surf = new double[24];
            for (int i = 0; i < 24; i++)
            {
                b[i] = 10 + 7 * (i % 6) + 3 * (i / 6);
                a[i] = 2 * b[i] + 5;
            }
            a[14] = 255;        // (2, 2), in the region: saturated, left out of the fit; residual 255 - 65 = 190
            a[0] -= 30;         // outside the region, below its range
            a[5] += 400;        // outside the region, above its range
            ff.GetBandDifference(new Rectangle(1, 1, 5, 3), ref a, ref b, ref delt, ref surf);     // reaches the right and bottom edges
            // Where a = 2b + 5 holds the residual is 0, and surf is half of a + b.
            Assert.Equal(0, delt[8], 9);
            Assert.Equal(0, delt[22], 9);
            Assert.Equal(0.5 * (a[8] + b[8]), surf[8], 9);
            Assert.Equal(255, delt[14], 9);
            // surf is half of a + b minus the residual: 0.5·(255 + 30 - 190) = 47.5.
            Assert.Equal(0.5 * (255 + 30 - 190), surf[14], 9);
            // Inside the region the residuals run from 0 to 190 and show as 0 to 255; a[0] lies 30
            // below the fit and a[5] 400 above it, so they give 0 and 255.
            Assert.Equal(0, delt[0], 9);
            Assert.Equal(255, delt[5], 9);
            var view = new PictureBox();
            ff.CutByBandDifference(ref delt, 128, view);
            // Index 14 has delt 255, above 128, so it keeps the picture's colour; index 15 has 0
            // and turns black.
            Assert.Equal("200,100,50", Rgb(view.Image, 2, 2));
            Assert.Equal("0,0,0", Rgb(view.Image, 3, 2));
        }

        [Fact]
        public void VesselsImageFitsOnlyTheWedgeAndScalesBothWays()
        {
            // Tissue in the wedge with G = R/2 - 20, a purple vessel outside it in the red-purple quarter, green outside both.
            var ff = Filtered(Stripes(Color.FromArgb(150, 55, 120), Color.FromArgb(170, 65, 120), Color.FromArgb(190, 75, 120),
                Color.FromArgb(210, 85, 120), Color.FromArgb(230, 95, 120), Color.FromArgb(200, 20, 190),
                Color.FromArgb(60, 180, 60), Color.FromArgb(60, 180, 60)), 3);
            // DisplayColorVector runs first to fill and scale the colour vectors that place each
            // pixel in or out of the wedge.
            ff.DisplayColorVector(new PictureBox());
            var rect = new Rectangle(1, 1, 7, 2);      // reaches the right and bottom edges
            ff.GetVesselsImage(rect, ref ff.G, ref ff.R, ref ff.dGR, ref ff.sGR, true, 2);
            for (int x = 1; x <= 4; x++)
                Assert.Equal(128, ff.dGR[x + 8], 9);
            // The vessel's G of 20 lies 60 below the fitted 200/2 - 20 = 80, and with gain 2 and
            // offset 128 that gives 8.
            Assert.Equal(2 * (20 - 80) + 128, ff.dGR[13], 9);
            // Green's G of 180 lies 170 above the fitted 60/2 - 20 = 10, giving 468, which this
            // mode leaves unclamped.
            Assert.Equal(2 * (180 - 10) + 128, ff.dGR[14], 9);
            Assert.Equal(0.5 * (180 + 60 - 170), ff.sGR[14], 9);
            ff.GetVesselsImage(rect, ref ff.G, ref ff.R, ref ff.dGR, ref ff.sGR, false, 2);
            // In the stretched mode the values stay within 0..255: tissue and green give 255, the
            // vessel gives 0.
            Assert.Equal(255, ff.dGR[9], 9);
            Assert.Equal(0, ff.dGR[13], 9);
            Assert.Equal(255, ff.dGR[14], 9);
        }

        [Fact]
        public void DisposeDropsEveryBuffer()
        {
            var ff = new FrameFilter();
            ff.Initialize(Picture(3, 3, (x, y) => Color.Gray), 3);
            // Dispose sets every buffer, the colour bar, the lighting and the rotation to null.
            ff.Dispose();
            Assert.All(new object[] { ff.XRGB, ff.S, ff.R, ff.G, ff.B, ff.Y, ff.dBG, ff.dBR, ff.dGR, ff.sBG, ff.sBR, ff.sGR,
                ff.C, ff.Cx, ff.Cy, ff.Cv, ff.N, ff.Scale, ff.Light, ff.MR }, Assert.Null);
        }
    }
}
