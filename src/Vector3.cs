/*
 * Holds three double components, used for normals and colour vectors.
 */
namespace FenveZa.Lib
{
    public struct Vector3
    {
        public double X;
        public double Y;
        public double Z;
    }
}
