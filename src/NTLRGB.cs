namespace FenveZa.Lib
{
    public struct NTLRGB
    {
        public double R;
        public double G;
        public double B;
    }
}
