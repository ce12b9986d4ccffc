namespace FenveZa.Lib
{
    public struct TALVONIAVector3
    {
        public double X;
        public double Y;
        public double Z;
    }
}
