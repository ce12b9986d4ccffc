/*
 * Loads the picture named by the first argument and runs the library's filter chain on it. After
 * each step that draws, it saves the shared view box's image as a numbered PNG in the folder named
 * by the second argument. Initialize and SpaceFilter must run before any band view.
 * DisplayColorVector runs before the colour map, the cuts and the vessel images, because those
 * read the colour vectors it scales.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using FenveZa.Lib;

namespace FenveZa.Example
{
    // Runs every view of FenveZa.Lib on one picture and writes each as a PNG, in the order the library implies.
    static class Program
    {
        static int Main(string[] args)
        {
            // Without exactly two arguments, prints the usage line and exits with code 1.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe <image file> <output folder>");
                return 1;
            }
            Directory.CreateDirectory(args[1]);
            var pb = new PictureBox { Image = new Bitmap(args[0]) };
            var view = new PictureBox();
            // save writes whatever view holds at that moment, so it is only called after a step
            // has drawn into view.
            Action<string> save = name => view.Image.Save(Path.Combine(args[1], name + ".png"), ImageFormat.Png);

            var ff = new FrameFilter();
            ff.SetLUT(view); save("01-scale-bar");
            ff.Initialize(pb, 5);
            ff.SpaceFilter(pb);
            ff.DisplayBlue(view); save("02-blue");
            ff.DisplayGreen(view); save("03-green");
            ff.DisplayRed(view); save("04-red");
            ff.GetIntensity();
            ff.DisplayIntensity(ref ff.Y, view); save("05-intensity");
            ff.DisplayNormalVector(view); save("06-shaded-relief");
            ff.DisplayColorVector(view); save("07-color-vector");
            ff.CreateColorMap(ref ff.C, ref ff.Cv, ref view); save("08-color-map");

            // The centre quarter of the picture; colour vectors are now scaled so that their largest part is 255.
            var rect = new Rectangle(ff.Nx / 4, ff.Ny / 4, ff.Nx / 2, ff.Ny / 2);
            ff.CutByColorVector(rect, 110000, view); save("09-cut-by-color-vector");
            ff.GetBandDifference(rect, ref ff.G, ref ff.R, ref ff.dGR, ref ff.sGR);
            ff.DisplayIntensity(ref ff.dGR, view); save("10-band-difference");
            ff.CutByBandDifference(ref ff.dGR, 128, view); save("11-cut-by-band-difference");
            // With true the residual image is centred on 128 and multiplied by 4; the false call
            // below gives the stretched version saved as step 13.
            ff.GetVesselsImage(rect, ref ff.G, ref ff.R, ref ff.dGR, ref ff.sGR, true, 4);
            ff.DisplayIntensity(ref ff.dGR, view); save("12-vessels");
            ff.GetVesselsImage(rect, ref ff.G, ref ff.R, ref ff.dGR, ref ff.sGR, false, 4);
            ff.DisplayIntensity(ref ff.dGR, view); save("13-vessels-stretched");
            ff.Dispose();
            return 0;
        }
    }
}
