/*
 * Shades a depth map that has precomputed normals, writing the result as BGRX bytes. Each pixel
 * gets an ambient term taken from a color lookup table plus Phong-style diffuse and specular
 * terms. Initialize sets the fixed light direction, camera direction and material colors, and
 * PixelShader must run after it because it copies those fields.
 */
using System;
using System.Drawing.Imaging;

namespace FenveZa.Lib
{
    public class Lighting
    {
        public Vector3 Light;
        public Vector3 Camera;
        public RGB FaceColor;
        public RGB DiffuseColor;
        public double Power;
        public RGB SpecularColor;

        /// <summary>
        /// Ambient scale for LUT channels: a channel of 255 contributes 255 × 0.002734375 ≈ 0.697.
        /// </summary>
        public const double K1 = 0.002734375;
        public const double K2 = 0.65;
        public const double K3 = 0.65;

        public void Initialize()
        {
            this.Camera.X = 0;
            this.Camera.Y = 0;
            this.Camera.Z = 1;

            this.Camera = this.VectorNormalize(this.Camera);

            // (1, -1, 1) normalizes to about (0.577, -0.577, 0.577).
            this.Light.X = 1;
            this.Light.Y = -1;
            this.Light.Z = 1;
            this.Light = this.VectorNormalize(this.Light);

            this.FaceColor.R = 1;
            this.FaceColor.G = 0;
            this.FaceColor.B = 0.20;

            this.DiffuseColor.R = 1;
            this.DiffuseColor.G = 1;
            this.DiffuseColor.B = 1;

            this.Power = 5;

            this.SpecularColor.R = 0.50;
            this.SpecularColor.G = 0.50;
            this.SpecularColor.B = 0.50;
        }

        public void PixelShader(int Width, int Height, int n,
            ref Vector3[] Normal,
            ref double[] Depth,
            ref System.Drawing.Color[] LUT,
            ref Byte[] XRGB)
        {
            Vector3 Reflect, V;
            RGB Ia, Id, Is;
            int k, i, j, I;
            double Factor;
            // m matches the window half-width of the normal fit, so only pixels that have fitted
            // normals are shaded; the border bytes of XRGB are left as they were.
            int m = (n - 1) / 2;

            Vector3 L = this.Light;
            Vector3 E = this.Camera;
            RGB Kc = this.FaceColor;
            RGB Kd = this.DiffuseColor;
            RGB Ks = this.SpecularColor;
            double p = this.Power;

            for (j = m; j < Height - m; j++)
            {
                for (i = m; i < Width - m; i++)
                {
                    k = 4 * (i + Width * j);
                    V = Normal[k / 4];

                    // Depth 0 picks LUT index 255 and depth 255 picks index 0. Results below 0
                    // clamp to 0, and results past the table clamp to its last entry.
                    I = 255 - (int)Depth[k / 4];
                    if (I < 0) I = 0;
                    if (I >= LUT.Length - 1) I = LUT.Length - 1;

                    Ia.R = Lighting.K1 * LUT[I].R;
                    Ia.G = Lighting.K1 * LUT[I].G;
                    Ia.B = Lighting.K1 * LUT[I].B;

                    Factor = V.X * L.X + V.Y * L.Y + V.Z * L.Z;
                    if (Factor < 0) Factor = 0;
                    Factor = Lighting.K2 * Factor;
                    Id.R = Factor * Kd.R;
                    Id.G = Factor * Kd.G;
                    Id.B = Factor * Kd.B;

                    // R = 2(N·L)N − L reflects the light direction about the normal. For a flat
                    // normal (0, 0, 1): N·L ≈ 0.577, so diffuse is 0.65 × 0.577 ≈ 0.375;
                    // reflection·camera ≈ 0.577, so specular is 0.577⁵ × 0.65 × 0.5 ≈ 0.021 per
                    // channel.
                    Factor = 2 * (L.X * V.X + L.Y * V.Y + L.Z * V.Z);
                    Reflect.X = Factor * V.X - L.X;
                    Reflect.Y = Factor * V.Y - L.Y;
                    Reflect.Z = Factor * V.Z - L.Z;
                    Factor = Reflect.X * E.X + Reflect.Y * E.Y + Reflect.Z * E.Z;
                    if (Factor < 0) Factor = 0;
                    Factor = Lighting.K3 * (float)Math.Pow(Factor, p);
                    Is.R = Factor * Ks.R;
                    Is.G = Factor * Ks.G;
                    Is.B = Factor * Ks.B;

                    // All three terms are non-negative, so only the upper bound needs clamping
                    // before the value is scaled to a byte.
                    Factor = Ia.B + Id.B + Is.B;
                    if (Factor > 1) Factor = 1;
                    XRGB[k + 0] = (Byte)(Factor * 255);

                    Factor = Ia.G + Id.G + Is.G;
                    if (Factor > 1) Factor = 1;
                    XRGB[k + 1] = (Byte)(Factor * 255);

                    Factor = Ia.R + Id.R + Is.R;
                    if (Factor > 1) Factor = 1;
                    XRGB[k + 2] = (Byte)(Factor * 255);
                    XRGB[k + 3] = 0;
                }
            }
        }

        /// <summary>
        /// Zero vectors and vectors that are already unit length are returned unchanged.
        /// </summary>
        private Vector3 VectorNormalize(Vector3 v)
        {
            double g;
            g = v.X * v.X + v.Y * v.Y + v.Z * v.Z;
            if (g != 0 && g != 1)
            {
                g = 1 / Math.Sqrt(g);
                v.X *= g;
                v.Y *= g;
                v.Z *= g;
            }
            return (v);
        }
        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        private double GetVectorLength(Vector3 a, Vector3 b)
        {
            double x, y, z;
            x = a.X - b.X;
            y = a.Y - b.Y;
            z = a.Z - b.Z;
            return (Math.Sqrt(x * x + y * y + z * z));
        }
        /// <summary>
        /// Normalized cross product a × b; a zero result is returned as is.
        /// </summary>
        private Vector3 GetNormalVector(Vector3 a, Vector3 b)
        {
            Vector3 v;
            v.X = a.Y * b.Z - a.Z * b.Y;
            v.Y = a.Z * b.X - a.X * b.Z;
            v.Z = a.X * b.Y - a.Y * b.X;
            double g;
            g = v.X * v.X + v.Y * v.Y + v.Z * v.Z;
            if (g != 0 && g != 1)
            {
                g = 1 / Math.Sqrt(g);
                v.X *= g;
                v.Y *= g;
                v.Z *= g;
            }
            return (v);
        }
        /// <summary>
        /// Normal of the triangle a, b, c, taken from (b − a) × (c − b) and normalized.
        /// </summary>
        private Vector3 GetNormalVector(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 p, q, v;
            q.X = b.X - a.X;
            q.Y = b.Y - a.Y;
            q.Z = b.Z - a.Z;
            p.X = c.X - b.X;
            p.Y = c.Y - b.Y;
            p.Z = c.Z - b.Z;
            v.X = q.Y * p.Z - q.Z * p.Y;
            v.Y = q.Z * p.X - q.X * p.Z;
            v.Z = q.X * p.Y - q.Y * p.X;
            double g;
            g = 1 / Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            v.X *= g;
            v.Y *= g;
            v.Z *= g;
            return (v);
        }
    }
}
