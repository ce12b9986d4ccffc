using System;

namespace FenveZa.Lib
{
    /// <summary>
    /// Holds one fixed rotation with orthonormal rows, so lengths are kept.
    /// </summary>
    public class MatrixRotate
    {
        // Turns the grey axis (1,1,1) onto Z and red onto +X: the colour map's plane is X, Y.
        public double[,] M = new double[,]
        {
            { 2 / Math.Sqrt(6), -1 / Math.Sqrt(6), -1 / Math.Sqrt(6) },
            { 0, 1 / Math.Sqrt(2), -1 / Math.Sqrt(2) },
            { 1 / Math.Sqrt(3), 1 / Math.Sqrt(3), 1 / Math.Sqrt(3) }
        };

        /// <summary>
        /// Computes M·v; red (255, 0, 0) gives X = 208.2 and Y = 0.
        /// </summary>
        public Vector3 Rotate(Vector3 v)
        {
            Vector3 r;
            r.X = M[0, 0] * v.X + M[0, 1] * v.Y + M[0, 2] * v.Z;
            r.Y = M[1, 0] * v.X + M[1, 1] * v.Y + M[1, 2] * v.Z;
            r.Z = M[2, 0] * v.X + M[2, 1] * v.Y + M[2, 2] * v.Z;
            return (r);
        }
    }
}
