/*
 * Holds per-pixel planes for one image and runs a least-squares paraboloid filter over an n×n
 * window, which smooths each color channel and estimates a surface normal from intensity.
 * Initialize must run first: it sizes every array from the PictureBox image and precomputes the
 * fit coefficients. SpaceFilter then reads the pixels into XRGB, fits B, G and R through the
 * shared scratch plane S, fits intensity into Y and N, and derives color directions C. The Display
 * and Cut methods rewrite XRGB from these planes and wrap it in a new Bitmap. GetBandDifference
 * and GetVesselsImage fit one plane linearly against another inside a rectangle and rescale the
 * residual.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenveZa.Lib
{
    public class FrameFilter
    {
        public int Nx;
        public int Ny;
        public int Nxy;
        public double Nz;

        /// <summary>
        /// Pixel buffer with 4 bytes per pixel in blue, green, red, unused order. It first holds
        /// the captured image and is then reused as the output of every display method, so after
        /// one of those calls it no longer holds the source pixels.
        /// </summary>
        public byte[] XRGB;
        /// <summary>
        /// Scratch plane that CopyData and CopyIntensity fill and the Estimate methods read; each
        /// fill replaces the previous contents.
        /// </summary>
        public double[] S;
        public double[] R;
        public double[] G;
        public double[] B;
        /// <summary>
        /// Fitted intensity at each window center after SpaceFilter, or the luma of the fitted
        /// channels after GetIntensity.
        /// </summary>
        public double[] Y;
        public double[] dBG;
        public double[] dBR;
        public double[] dGR;
        public double[] sBG;
        public double[] sBR;
        public double[] sGR;
        /// <summary>
        /// Per-pixel (R, G, B) direction, a unit vector after GetColorVector; DisplayColorVector
        /// rescales it in place.
        /// </summary>
        public Vector3[] C;
        public Vector3[] Cy;
        public Vector3[] Cx;
        /// <summary>
        /// Color-map positions produced by DisplayColorVector and read by GetVesselsImage and
        /// CreateColorMap.
        /// </summary>
        public Vector3[] Cv;
        /// <summary>
        /// Unit surface normals from the intensity fit; border pixels keep (0, 0, 1) from
        /// Initialize.
        /// </summary>
        public Vector3[] N;
        public int[] Hist = new int[256];

        public Rectangle Rect;
        public ColorBar Scale = new ColorBar();
        public Bitmap Bmp;
        public BitmapData BD;
        public Lighting Light = new Lighting();
        public MatrixRotate MR = new MatrixRotate();

        public int Hmax;
        public int Hmin;
        public int Cmax;

        /// <summary>
        /// Window half-width m and full width n = 2m + 1.
        /// </summary>
        public int n, m;
        /// <summary>
        /// Fit coefficients: Bx and By turn first moments into slopes, and B31 to B33 turn the
        /// second moments and the plain sum into the fitted center value.
        /// </summary>
        public double Bx, By, B31, B32, B33;

        public void SetLUT(PictureBox SC)
        {
            // Scale.LUT exists only after this call, and DisplayNormalVector reads it.
            SC.Image = Scale.Initialize(false);
        }
        public void Initialize(PictureBox PB, int nPixels)
        {
            Nx = PB.Image.Width;
            Ny = PB.Image.Height;
            Nxy = Nx * Ny;
            // The window coefficients depend only on nPixels, so they are computed once here.
            SpaceFilterInitialize(nPixels);
            Rect = new Rectangle(0, 0, Nx, Ny);
            XRGB = new byte[4 * Nxy];
            S = new double[Nxy];
            R = new double[Nxy];
            G = new double[Nxy];
            B = new double[Nxy];
            Y = new double[Nxy];
            dBG = new double[Nxy];
            dBR = new double[Nxy];
            dGR = new double[Nxy];
            sBG = new double[Nxy];
            sBR = new double[Nxy];
            sGR = new double[Nxy];
            C = new Vector3[Nxy];
            Cx = new Vector3[Nxy];
            Cy = new Vector3[Nxy];
            Cv = new Vector3[Nxy];
            N = new Vector3[Nxy];
            // These starting values matter at the image border: the fit methods skip pixels within
            // m of an edge, so those pixels keep zeros and the normal (0, 0, 1).
            for (int i = 0; i < Nxy; i++)
            {
                R[i] = G[i] = B[i] = Y[i] = 0;
                dBG[i] = dBR[i] = dGR[i] = sBG[i] = sBR[i] = sGR[i] = 0;
                S[i] = 0;
                C[i].X = C[i].Y = C[i].Z = 0;
                N[i].X = N[i].Y = 0;
                N[i].Z = 1;
                Cx[i].X = Cx[i].Y = Cx[i].Z = 0;
                Cy[i].X = Cy[i].Y = Cy[i].Z = 0;
                Cv[i].X = Cv[i].Y = Cv[i].Z = 0;
            }
        }
        public void SpaceFilter(PictureBox PB)
        {
            Bmp = (Bitmap)PB.Image;
            // A 32-bit lock gives a stride of Nx*4 bytes, equal to one row of XRGB, so a single
            // Marshal.Copy moves the whole image.
            BD = Bmp.LockBits(Rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            Marshal.Copy(BD.Scan0, XRGB, 0, XRGB.Length);
            Bmp.UnlockBits(BD);

            // S holds one plane at a time, so each channel must be fitted before the next CopyData
            // overwrites S. Offsets 0, 1 and 2 pick blue, green and red in the BGRX byte order.
            CopyData(0);
            EstimateCenterValueByParaboloidFunction(ref B);//B
            CopyData(1);
            EstimateCenterValueByParaboloidFunction(ref G);//G
            CopyData(2);
            EstimateCenterValueByParaboloidFunction(ref R);//R

            // Intensity is taken from the raw captured bytes, not from the fitted channels.
            CopyIntensity();
            EstimateCenterValueWithNormalVectorByParaboloidFunction();

            // This runs last because it reads the fitted R, G and B.
            GetColorVector();
        }
        /// <summary>
        /// Fits g = a·u² + b·v² + c over the window by least squares. Because the window is
        /// symmetric, odd sums such as Σu and Σu·v² vanish, so the linear terms separate and only a
        /// 3×3 system remains. B31, B32 and B33 are the third row of its inverse, found by
        /// cofactors, so c = B31·Σu²g + B32·Σv²g + B33·Σg.
        /// </summary>
        public void SpaceFilterInitialize(int nPixels)
        {
            double Sx2, Sy2, Sx4, Sy4, Sx2y2, u2, v2, d;
            double d11, d12, d13, d21, d22, d23, d31, d32, d33;
            int u, v;

            // An even nPixels rounds down, so 4 gives m = 1 and n = 3. nPixels must be at least 3:
            // with m = 0 the second-moment sums stay 0 and the determinant below is 0.
            m = (nPixels - 1) / 2;
            n = 2 * m + 1;

            Sx2 = Sy2 = Sx4 = Sy4 = Sx2y2 = 0;

            for (v = -m; v <= m; v++)
            {
                for (u = -m; u <= m; u++)
                {
                    u2 = u * u;
                    v2 = v * v;
                    Sx2 += u2;
                    Sx4 += u2 * u2;
                    Sy2 += v2;
                    Sy4 += v2 * v2;
                    Sx2y2 += u2 * v2;
                }
            }
            Bx = 1.0 / Sx2;
            By = 1.0 / Sy2;
            d11 = Sx4;
            d12 = Sx2y2;
            d13 = Sx2;
            d21 = Sx2y2;
            d22 = Sy4;
            d23 = Sy2;
            d31 = Sx2;
            d32 = Sy2;
            d33 = n * n;

            // Worked example for n = 3: Sx2 = Sy2 = Sx4 = Sy4 = 6, Sx2y2 = 4 and n² = 9 give a
            // determinant of 36, so B31 = B32 = -1/3, B33 = 5/9 and Bx = By = 1/6. A flat window
            // of 1s then yields -2 - 2 + 5 = 1.
            d = 1 / (d11 * d22 * d33 + d21 * d32 * d13 + d31 * d12 * d23
                - d11 * d32 * d23 - d31 * d22 * d13 - d21 * d12 * d33);
            B31 = d * (d21 * d32 - d22 * d31);
            B32 = d * (d12 * d31 - d11 * d32);
            B33 = d * (d11 * d22 - d12 * d21);
        }
        /// <summary>
        /// Only drops references. Initialize reallocates the pixel planes but not Scale, Light or
        /// MR, which are created with the object, so after this call SetLUT, DisplayNormalVector
        /// and DisplayColorVector need a new FrameFilter.
        /// </summary>
        public void Dispose()
        {
            XRGB = null;
            S = null;
            R = null;
            G = null;
            B = null;
            Y = null;
            dBG = null;
            dBR = null;
            dGR = null;
            sBG = null;
            sBR = null;
            sGR = null;
            C = null;
            Cx = null;
            Cy = null;
            Cv = null;
            N = null;
            Scale = null;
            Light = null;
            MR = null;
        }
        public void CopyData(int Ofs)
        {
            for (int i = 0; i < Nxy; i++)
            {
                S[i] = XRGB[4 * i + Ofs];
            }
        }
        public void CopyIntensity()
        {
            for (int i = 0; i < Nxy; i++)
            {
                // Luma weights 0.299, 0.587 and 0.114 are applied to red (byte 2), green (byte 1)
                // and blue (byte 0).
                S[i] = 0.299 * XRGB[4 * i + 2]
                    + 0.587 * XRGB[4 * i + 1]
                    + 0.114 * XRGB[4 * i + 0];
            }
        }
        /// <summary>
        /// Computes the same center fit as EstimateCenterValueByParaboloidFunction into Y. It also
        /// collects the first moments Σu·g and Σv·g, which divided by Σu² and Σv² give the fitted
        /// slopes. The normal of the surface z = g(u, v) is (-slope x, -slope y, 1), normalized.
        /// </summary>
        public void EstimateCenterValueWithNormalVectorByParaboloidFunction()
        {

            int i, j, k, l, q;
            double g, Sx, Sy, Sx2, Sy2, Sum;
            Vector3 v;
            // Centers stop m pixels from every edge, so the window never leaves the image; the
            // remaining entries of Y and N keep their earlier values.
            for (j = m; j < Ny - m; j++)
            {
                for (i = m; i < Nx - m; i++)
                {
                    k = i + Nx * j;

                    Sx = Sy = Sx2 = Sy2 = Sum = 0;
                    for (q = -m; q <= m; q++)
                    {
                        for (l = -m; l <= m; l++)
                        {
                            // Row-major neighbor: l moves along x, and q moves by whole rows of
                            // Nx.
                            g = S[k + l + Nx * q];

                            Sx += l * g;
                            Sy += q * g;
                            Sx2 += (l * l) * g;
                            Sy2 += (q * q) * g;
                            Sum += g;
                        }
                    }
                    Y[k] = B31 * Sx2 + B32 * Sy2 + B33 * Sum;

                    v.X = -Bx * Sx;
                    v.Y = -By * Sy;
                    v.Z = 1;
                    N[k] = VectorNormalize(v);
                }
            }
        }
        /// <summary>
        /// Writes the fitted center value of S into O for interior pixels only; border entries of O
        /// are left as they were.
        /// </summary>
        public void EstimateCenterValueByParaboloidFunction(ref double[] O)
        {
            int i, j, l, q, k;
            double g, Sx2, Sy2, Sum;
            for (j = m; j < Ny - m; j++)
            {
                for (i = m; i < Nx - m; i++)
                {
                    k = i + Nx * j;

                    Sx2 = Sy2 = Sum = 0;
                    for (q = -m; q <= m; q++)
                    {
                        for (l = -m; l <= m; l++)
                        {
                            g = S[k + l + Nx * q];

                            Sx2 += (l * l) * g;
                            Sy2 += (q * q) * g;
                            Sum += g;

                        }
                    }
                    O[k] = B31 * Sx2 + B32 * Sy2 + B33 * Sum;
                }
            }
        }
        public void GetColorVector()
        {
            int i;
            Vector3 v;
            // A black pixel has a zero vector, which VectorNormalize returns unchanged, so its C
            // stays (0, 0, 0).
            for (i = 0; i < Nxy; i++)
            {
                v.X = R[i];
                v.Y = G[i];
                v.Z = B[i];
                C[i] = VectorNormalize(v);
            }
        }
        /// <summary>
        /// Creates a new Bitmap on each call; the copy relies on the 32-bit stride being equal to
        /// Nx*4 bytes.
        /// </summary>
        public void ConvertXRGBToBitmap()
        {
            Bmp = new Bitmap(Nx, Ny, PixelFormat.Format32bppRgb);
            BD = Bmp.LockBits(Rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            Marshal.Copy(XRGB, 0, BD.Scan0, XRGB.Length);
            Bmp.UnlockBits(BD);
        }
        public void DisplayBlue(PictureBox PB)
        {
            int i, v;
            for (i = 0; i < Nxy; i++)
            {
                v = (int)B[i];
                // Fitted values can over- or undershoot the byte range, so they are clamped to
                // 0..255.
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                XRGB[4 * i + 0] = (byte)v;
                XRGB[4 * i + 1] = 0;
                XRGB[4 * i + 2] = 0;
                XRGB[4 * i + 3] = 0;
            }
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        public void DisplayGreen(PictureBox PB)
        {
            int i, v;
            for (i = 0; i < Nxy; i++)
            {
                v = (int)G[i];
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                XRGB[4 * i + 0] = 0;
                XRGB[4 * i + 1] = (byte)v;
                XRGB[4 * i + 2] = 0;
                XRGB[4 * i + 3] = 0;
            }
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        public void DisplayRed(PictureBox PB)
        {
            int i, v;
            for (i = 0; i < Nxy; i++)
            {
                v = (int)R[i];
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                XRGB[4 * i + 0] = 0;
                XRGB[4 * i + 1] = 0;
                XRGB[4 * i + 2] = (byte)v;
                XRGB[4 * i + 3] = 0;
            }
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        public void DisplayNormalVector(PictureBox PB)
        {
            Light.Initialize();
            // The shader gets the window size n, so it shades the same interior pixels that
            // received normals; the border bytes of XRGB keep whatever they held before.
            Light.PixelShader(Nx, Ny, n, ref N, ref Y, ref Scale.LUT, ref XRGB);
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        public void DisplayIntensity(ref double[] Data, PictureBox PB)
        {
            int i, v;
            for (i = 0; i < Nxy; i++)
            {
                v = (int)Data[i];
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                // The clamped value goes into all three color bytes, which gives gray.
                XRGB[4 * i + 0] = (byte)v;
                XRGB[4 * i + 1] = (byte)v;
                XRGB[4 * i + 2] = (byte)v;
                XRGB[4 * i + 3] = 0;
            }
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        /// <summary>
        /// Scales each color vector so its largest component becomes 255, stores the result back
        /// into C and shows it. Example: C = (0.8, 0.5, 0.33) gives a = 318.75 and bytes red 255,
        /// green 159, blue 105. A zero vector keeps a = 0 and shows black. Because C is changed in
        /// place, a second call finds a maximum of 255 and leaves it as it is.
        /// </summary>
        public void DisplayColorVector(PictureBox PB)
        {
            int i, v;
            double X, Y, Z, a;
            for (i = 0; i < Nxy; i++)
            {
                X = C[i].X;
                Y = C[i].Y;
                Z = C[i].Z;
                if (X > Y) a = X;
                else a = Y;
                if (a < Z) a = Z;
                if (a != 0) a = 255.0 / a;
                C[i].X *= a;
                C[i].Y *= a;
                C[i].Z *= a;
                // The rotated vector is shifted by 260 in X and Y, which is the center of the
                // 520×520 map that CreateColorMap draws.
                Cv[i] = MR.Rotate(C[i]);
                Cv[i].X += 260;
                Cv[i].Y += 260;
                // X, Y and Z were read before scaling, so a·Z equals the scaled blue component.
                v = (int)(a * Z);
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                XRGB[4 * i + 0] = (byte)v;
                v = (int)(a * Y);
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                XRGB[4 * i + 1] = (byte)v;
                v = (int)(a * X);
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                XRGB[4 * i + 2] = (byte)v;
                XRGB[4 * i + 3] = 0;
            }
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        /// <summary>
        /// Averages C over rect, then keeps the fitted color of every pixel whose dot product with
        /// that mean exceeds K and blacks out the rest. rect must be non-empty and lie inside the
        /// image, since n divides the sums. K is compared with a raw dot product, so its scale
        /// depends on whether C holds unit vectors or the values rescaled by DisplayColorVector.
        /// </summary>
        public void CutByColorVector(Rectangle rect, double K, PictureBox PB)
        {
            Vector3 PVec;
            int i, v;
            int x1 = rect.X;
            int y1 = rect.Y;
            int x2 = x1 + rect.Width;
            int y2 = y1 + rect.Height;
            // This local n hides the window-size field.
            int n = 0;
            PVec.X = 0;
            PVec.Y = 0;
            PVec.Z = 0;
            for (int y = y1; y < y2; y++)
            {
                for (int x = x1; x < x2; x++)
                {
                    i = x + Nx * y;
                    PVec.X += C[i].X;
                    PVec.Y += C[i].Y;
                    PVec.Z += C[i].Z;
                    n++;
                }
            }
            PVec.X /= n;
            PVec.Y /= n;
            PVec.Z /= n;
            for (i = 0; i < Nxy; i++)
            {
                if ((C[i].X * PVec.X + C[i].Y * PVec.Y + C[i].Z * PVec.Z) > K)
                {
                    v = (int)B[i];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    XRGB[4 * i + 0] = (byte)v;
                    v = (int)G[i];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    XRGB[4 * i + 1] = (byte)v;
                    v = (int)R[i];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    XRGB[4 * i + 2] = (byte)v;
                    XRGB[4 * i + 3] = 0;
                }
                else
                {
                    XRGB[4 * i + 0] = 0;
                    XRGB[4 * i + 1] = 0;
                    XRGB[4 * i + 2] = 0;
                    XRGB[4 * i + 3] = 0;
                }
            }
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        /// <summary>
        /// Uses the same keep-or-black rule as CutByColorVector, but tests Data directly, for
        /// example a Delt plane from GetBandDifference.
        /// </summary>
        public void CutByBandDifference(ref double[] Data, double K, PictureBox PB)
        {
            int i, v;
            for (i = 0; i < Nxy; i++)
            {
                if (Data[i] > K)
                {
                    v = (int)B[i];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    XRGB[4 * i + 0] = (byte)v;
                    v = (int)G[i];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    XRGB[4 * i + 1] = (byte)v;
                    v = (int)R[i];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    XRGB[4 * i + 2] = (byte)v;
                    XRGB[4 * i + 3] = 0;
                }
                else
                {
                    XRGB[4 * i + 0] = 0;
                    XRGB[4 * i + 1] = 0;
                    XRGB[4 * i + 2] = 0;
                    XRGB[4 * i + 3] = 0;
                }
            }
            ConvertXRGBToBitmap();
            PB.Image = Bmp;
        }
        public void GetIntensity()
        {
            // Overwrites the Y from SpaceFilter with the luma of the fitted channels for every
            // pixel, including the border.
            for (int i = 0; i < Nxy; i++)
                Y[i] = 0.299 * R[i] + 0.587 * G[i] + 0.114 * B[i];
        }
        private Vector3 VectorNormalize(Vector3 v)
        {
            double Sqrt;
            Sqrt = v.X * v.X + v.Y * v.Y + v.Z * v.Z;
            // A vector whose squared length is 0 or already 1 is returned as is.
            if (Sqrt != 0 && Sqrt != 1)
            {
                Sqrt = 1 / Math.Sqrt(Sqrt);
                v.X *= Sqrt;
                v.Y *= Sqrt;
                v.Z *= Sqrt;
            }
            return (v);
        }
        /// <summary>
        /// Fits DataA ≈ Gx·DataB + Gy by least squares over the pixels in R. For the whole image it
        /// puts the residual in Delt and 0.5·(DataA + DataB − Delt) in Surf, then maps the residual
        /// range found inside R onto 0..255. The Rectangle parameter R hides the red plane field.
        /// </summary>
        public void GetBandDifference(Rectangle R, ref double[] DataA, ref double[] DataB, ref double[] Delt, ref double[] Surf)
        {
            int x, y, i;
            int x1 = R.Left;
            int y1 = R.Top;
            int x2 = R.Width + x1;
            int y2 = R.Height + y1;
            long n;
            double Sx2, Sx, Sxy, Sy, Gx, Gy, d, a, smax, smin, v;
            Sx2 = Sx = Sxy = Sy = n = 0;
            for (y = y1; y < y2; y++)
            {
                for (x = x1; x < x2; x++)
                {
                    i = x + y * Nx;
                    v = DataA[i];
                    a = DataB[i];
                    // Values below 2 or above 254 are left out of the fit, so near-black and
                    // near-saturated pixels do not skew the line.
                    if (a >= 2 && v >= 2 && a <= 254 && v <= 254)
                    {
                        Sx2 += a * a;
                        Sx += a;
                        Sxy += a * v;
                        Sy += v;
                        n++;
                    }
                }
            }
            // Normal-equation solution with a = DataB and v = DataA: slope (nΣav − ΣaΣv)/det and
            // intercept (Σa²Σv − ΣaΣav)/det, where det = nΣa² − (Σa)².
            d = 1 / (n * Sx2 - Sx * Sx);
            Gx = d * (n * Sxy - Sx * Sy);
            Gy = d * (-Sx * Sxy + Sx2 * Sy);
            for (y = 0; y < Ny; y++)
            {
                for (x = 0; x < Nx; x++)
                {
                    i = x + y * Nx;
                    v = DataA[i];
                    a = DataB[i];
                    Delt[i] = v - (Gx * a + Gy);
                    // Surf uses the residual before rescaling, so it equals 0.5·((1 + Gx)·DataB +
                    // Gy).
                    Surf[i] = 0.5 * (DataA[i] + DataB[i] - Delt[i]);
                }
            }
            // The start values of ±1000 are sentinels that any residual inside R replaces.
            smax = -1000;
            smin = 1000;
            for (y = y1; y < y2; y++)
            {
                for (x = x1; x < x2; x++)
                {
                    i = x + y * Nx;
                    Sy = Delt[i];
                    if (smax < Sy) smax = Sy;
                    if (smin > Sy) smin = Sy;
                }
            }
            // Sy now holds the scale factor. Example: residuals in R from -10 to 30 give 255/40 =
            // 6.375, so 0 maps to 63.75, and a value of 50 outside R is clamped to 30 and maps to
            // 255.
            Sy = 255.0 / (smax - smin);
            for (i = 0; i < Nxy; i++)
            {
                a = Delt[i];
                if (a < smin) a = smin;
                if (a > smax) a = smax;
                Delt[i] = (a - smin) * Sy;
            }
        }
        /// <summary>
        /// Does the same fit as GetBandDifference, but only pixels whose Cv point lies in the wedge
        /// right of x = 265, between the lines of slope ±0.57735 through (200, 260), enter the fit.
        /// This is the region CreateColorMap paints light cyan, and DisplayColorVector must have
        /// filled Cv first.
        /// </summary>
        public void GetVesselsImage(Rectangle R, ref double[] DataA, ref double[] DataB, ref double[] Delt, ref double[] Surf, bool flag, double Q)
        {
            int x, y, i;
            int x1 = R.Left;
            int y1 = R.Top;
            int x2 = R.Width + x1;
            int y2 = R.Height + y1;
            long n;
            double Sx2, Sx, Sxy, Sy, Gx, Gy, d, a, smax, smin, v, X1, Y1;
            Sx2 = Sx = Sxy = Sy = n = 0;
            for (y = y1; y < y2; y++)
            {
                for (x = x1; x < x2; x++)
                {
                    i = x + y * Nx;
                    v = DataA[i];
                    a = DataB[i];
                    X1 = Cv[i].X;
                    Y1 = Cv[i].Y;
                    if (a >= 2 && v >= 2 && a <= 254 && v <= 254 && X1 > 265 && Y1 < 0.57735 * (X1 - 200.0) + 260 && Y1 > -0.57735 * (X1 - 200.0) + 260)
                    {
                        Sx2 += a * a;
                        Sx += a;
                        Sxy += a * v;
                        Sy += v;
                        n++;
                    }
                }
            }
            d = 1 / (n * Sx2 - Sx * Sx);
            Gx = d * (n * Sxy - Sx * Sy);
            Gy = d * (-Sx * Sxy + Sx2 * Sy);
            for (y = 0; y < Ny; y++)
            {
                for (x = 0; x < Nx; x++)
                {
                    i = x + y * Nx;
                    v = DataA[i];
                    a = DataB[i];
                    Delt[i] = v - (Gx * a + Gy);
                    Surf[i] = 0.5 * (DataA[i] + DataB[i] - Delt[i]);
                }
            }
            // With flag set, the residual gets the fixed gain Q and an offset of 128, with no
            // clamping. Otherwise its range is taken from pixels in R whose Cv lies in the
            // quadrant X > 260, Y < 260, and is stretched to 0..255.
            if (flag)
            {
                for (i = 0; i < Nxy; i++)
                {
                    Delt[i] = Q * Delt[i] + 128;
                }
            }
            else
            {
                smax = -1000;
                smin = 1000;
                for (y = y1; y < y2; y++)
                {
                    for (x = x1; x < x2; x++)
                    {
                        i = x + y * Nx;
                        Sy = Delt[i];
                        X1 = Cv[i].X;
                        Y1 = Cv[i].Y;
                        if (X1 > 260 && Y1 < 260)
                        {
                            if (smax < Sy) smax = Sy;
                            if (smin > Sy) smin = Sy;
                        }
                    }
                }
                Sy = 255.0 / (smax - smin);
                for (i = 0; i < Nxy; i++)
                {
                    a = Delt[i];
                    if (a < smin) a = smin;
                    if (a > smax) a = smax;
                    Delt[i] = (a - smin) * Sy;
                }
            }
        }
        /// <summary>
        /// Paints the GetVesselsImage wedge light cyan on gray, plots each pixel's color from C at
        /// its Cv position, and draws white axes through (260, 260). Colors come from C clamped to
        /// 0..255, so they match the pixel only after DisplayColorVector has scaled C. Later pixels
        /// overwrite earlier ones at the same point, and the parameters hide the C and Cv fields.
        /// </summary>
        public void CreateColorMap(ref Vector3[] C, ref Vector3[] Cv, ref PictureBox PB)
        {
            Bmp = new Bitmap(520, 520, PixelFormat.Format32bppRgb);
            int x, y;
            int r, g, b;
            int i;
            for (y = 0; y < 520; y++)
            {
                for (x = 0; x < 520; x++)
                {
                    if (x > 265 && y < 0.57735 * (x - 200.0) + 260 && y > -0.57735 * (x - 200.0) + 260)
                    {
                        Bmp.SetPixel(x, y, System.Drawing.Color.LightCyan);
                    }
                    else
                    {
                        Bmp.SetPixel(x, y, System.Drawing.Color.DarkGray);
                    }
                }
            }
            for (i = 0; i < C.Length; i++)
            {
                r = (int)C[i].X;
                if (r < 0) r = 0;
                if (r > 255) r = 255;
                g = (int)C[i].Y;
                if (g < 0) g = 0;
                if (g > 255) g = 255;
                b = (int)C[i].Z;
                if (b < 0) b = 0;
                if (b > 255) b = 255;
                x = (int)Cv[i].X;
                y = (int)Cv[i].Y;
                if (x >= 0 && x < 520 && y >= 0 && y < 520)
                {
                    Bmp.SetPixel(x, y, System.Drawing.Color.FromArgb(r, g, b));
                }
            }
            PB.Image = Bmp;
            // Drawing goes onto the bitmap now held by PB.Image, which is Bmp.
            Graphics g1 = Graphics.FromImage(PB.Image);
            Pen p = new Pen(System.Drawing.Color.White, 3.0f);
            g1.DrawLine(p, 0, 260, 519, 260);
            g1.DrawLine(p, 260, 0, 260, 519);
            g1.Dispose();
        }
    }
}
