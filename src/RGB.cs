/*
 * Holds one colour as three double bands: red, green and blue.
 */
namespace FenveZa.Lib
{
    public struct RGB
    {
        public double R;
        public double G;
        public double B;
    }
}
