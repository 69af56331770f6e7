using System;

namespace xImageDeviceManager.Example
{
    /// <summary>
    /// Takes one X-ray picture from start to end: opens sensor 0, captures a dark and a normal
    /// frame, subtracts the dark one and saves the result as a PNG.
    /// Usage: height width output.png
    /// </summary>
    class Program
    {
        // Prints the library's text for a step's code, and tells whether the step succeeded.
        static bool Step(string name, int code)
        {
            Console.WriteLine("{0}: {1}", name, BravirenUsbHeader.SIErrorMessage(code));
            return code == (int)BravirenUsbHeader.SI_ERROR_CODE_T.SI_SUCCESS;
        }

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: height width output.png");
                return 2;
            }
            int height = int.Parse(args[0]);
            int width = int.Parse(args[1]);
            byte[] dark = null, normal = null;
            bool done = Step("open sensor 0", BravirenUsbHeader.SIOpen(0))
                && Step("init", BravirenUsbHeader.SIInit())
                && Step("power on", BravirenUsbHeader.SIWritePowerCommand((byte)BravirenUsbHeader.SI_POWER.SI_POWER_ON))
                && Step("trigger exposure", BravirenUsbHeader.SITriggerExposure())
                && Step("capture dark image", BravirenUsbHeader.SICaptureDarkImage(out dark, height, width))
                && Step("capture normal image", BravirenUsbHeader.SICaptureNormalImage(out normal, height, width));
            if (done)
            {
                var corrected = new BravirenUsbHeader.CImageData(new byte[normal.Length], height, width);
                done = Step("offset correction", BravirenUsbHeader.SIOffsetCorrection(corrected,
                    new BravirenUsbHeader.CImageData(normal, height, width),
                    new BravirenUsbHeader.CImageData(dark, height, width)));
                if (done)
                {
                    using (var bitmap = corrected.ToBitmap())
                    {
                        bitmap.Save(args[2], System.Drawing.Imaging.ImageFormat.Png);
                    }
                    Console.WriteLine("saved {0}", args[2]);
                }
            }
            BravirenUsbHeader.SIClose();
            return done ? 0 : 1;
        }
    }
}
