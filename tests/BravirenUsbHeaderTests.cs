/*
 * Runs xUnit tests against the BravirenUsbHeader API, covering device open and reset, firmware
 * loading from an MCS file, the command and status mailbox, and power-gated capture. They also
 * cover CCD status, offset and defect correction, histogram scaling, 12-bit pixel packing and
 * bitmap conversion. xUnit builds a new instance for every test, so the constructor opens and
 * initialises device 0 before each test and Dispose closes it afterwards. Image builds test frames
 * from a pixel function, Collected checks that arrays made by the API are not kept alive, and
 * WriteFile writes input files into the current directory.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using static xImageDeviceManager.BravirenUsbHeader;

namespace Tests
{
    // The stand-in driver keeps one sensor's state, so these tests share one class and run in turn.
    public class BravirenUsbHeaderTests : IDisposable
    {
        /// <summary>
        /// Every API call returns an int, so the enum's success value is cast once here for
        /// comparison.
        /// </summary>
        const int Success = (int)SI_ERROR_CODE_T.SI_SUCCESS;

        public BravirenUsbHeaderTests()
        {
            Assert.Equal(Success, SIOpen(0));
            Assert.Equal(Success, SIInit());
        }

        public void Dispose()
        {
            SIClose();
        }

        static CImageData Image(int height, int width, Func<int, int, int> pixel)
        {
            // Allocates 3/2 bytes per pixel; for 6 rows of 8 pixels that is 48 * 3 / 2 = 72 bytes,
            // and the helper passes height before width.
            var image = new CImageData(new byte[height * width * 3 / 2], height, width);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image.PutPixel(x, y, (ushort)pixel(x, y));
            return image;
        }

        // Makes an array on a thread of its own, drops it and collects twice, so that nothing but a
        // GC handle that was left behind can keep it.
        static bool Collected(Func<byte[]> make)
        {
            WeakReference weak = null;
            // Making the array on another thread keeps any reference to it off this thread's
            // stack, and weak is read only after Join.
            var thread = new Thread(() => weak = new WeakReference(make()));
            thread.Start();
            thread.Join();
            // The second collection reclaims anything whose finalizer ran during the first pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return !weak.IsAlive;
        }

        static string WriteFile(string name, string text)
        {
            File.WriteAllText(name, text);
            return name;
        }

        [Fact]
        public void Connect()
        {
            Assert.Equal((int)SI_REVISION.SERIES_1600, SIGetHardwareRevision());
            Assert.Equal(Success, SIUsbReset());
            Assert.Equal(Success, SICcdReset());
            // After closing, the revision reads as unknown and SIInit reports a hardware error, so
            // these calls need an open device.
            Assert.Equal(Success, SIClose());
            Assert.Equal((int)SI_REVISION.UKNOWN, SIGetHardwareRevision());
            Assert.Equal((int)SI_ERROR_CODE_T.SI_ERROR_HARDWARE, SIInit());
            // Only device 0 opens; index 1 gives a hardware error whose message text contains the
            // word Hardware.
            int missing = SIOpen(1);
            Assert.Equal((int)SI_ERROR_CODE_T.SI_ERROR_HARDWARE, missing);
            Assert.Contains("Hardware", SIErrorMessage(missing));
        }

        [Fact]
        public void FirmwareIsReadFromAnMcsFileAndLoaded()
        {
            // A name of 8 characters reaches the library only with its terminating NUL.
            string path = WriteFile("firm.mcs", ":020000040000FA\n:0400000001020304F2\n:02000400AABB95\n:00000001FF\n");
            // count is passed by reference, and the call is expected to change it from 16 to 6;
            // only that many bytes of firmware are compared.
            int count = 16;
            Assert.Equal(Success, SIReadMCSFile(path, out byte[] firmware, ref count));
            Assert.Equal(6, count);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xAA, 0xBB }, new ArraySegment<byte>(firmware, 0, count));
            Assert.Equal(Success, SILoadXilinx(firmware));
            byte[] reply = new byte[8];
            int replyCount = 8;
            // After loading, a Xilinx command is answered with a Xilinx status whose second byte
            // has both the init and done bits set.
            Assert.Equal(Success, SIWriteCommand(new byte[] { (byte)SI_OPCODE.XILINX_COMMAND }, 1));
            Assert.Equal(Success, SIReadStatus(reply, ref replyCount));
            Assert.Equal((byte)SI_OPCODE.XILINX_STATUS, reply[0]);
            Assert.Equal((byte)(SI_STATUS.XILINX_INIT | SI_STATUS.XILINX_DONE), reply[1]);
        }

        [Fact]
        public void SensorControlGatesTheCapture()
        {
            Assert.Equal(Success, SIPortSelect(1, 2));
            Assert.Equal(Success, SIExposureDetect((byte)SI_CCD_COMMAND.EXPDET7X));
            Assert.Equal(Success, SIPark());
            Assert.Equal(Success, SIFlush());
            // Capturing before the power command fails with a hardware error, and the same capture
            // succeeds once power is on.
            Assert.Equal((int)SI_ERROR_CODE_T.SI_ERROR_HARDWARE, SICaptureDarkImage(out byte[] frame, 4, 4));
            Assert.Equal(Success, SIWritePowerCommand((byte)SI_POWER.SI_POWER_ON));
            Assert.Equal(Success, SICaptureDarkImage(out frame, 4, 4));
            // Checks that the frame returned through out is not held by a GC handle after the
            // call.
            Assert.True(Collected(() => { SICaptureDarkImage(out byte[] dark, 4, 4); return dark; }));
        }

        [Fact]
        public void MailboxAnswersEachRequest()
        {
            byte[] reply = new byte[8];
            int count = 8;
            // An echo command comes back with the echo status opcode in place of the command and
            // its payload bytes unchanged, and count is lowered to the 3 bytes received.
            Assert.Equal(Success, SIWriteCommand(new byte[] { (byte)SI_OPCODE.ECHO_COMMAND, 5, 6 }, 3));
            Assert.Equal(Success, SIReadStatus(reply, ref count));
            Assert.Equal(3, count);
            Assert.Equal(new byte[] { (byte)SI_OPCODE.ECHO_STATUS, 5, 6 }, new ArraySegment<byte>(reply, 0, 3));

            // The mailbox rejects 0x42 as an opcode, answering with ERROR_BAD_OPCODE.
            Assert.Equal(Success, SIWriteCommand(new byte[] { 0x42 }, 1));
            // count is reset to 8 before each read because the previous read changed it.
            count = 8;
            Assert.Equal(Success, SIReadStatus(reply, ref count));
            Assert.Equal((byte)SI_OPCODE.ERROR_BAD_OPCODE, reply[0]);
            count = 8;
            // With both replies taken, a further read finds nothing and returns the zero-packet
            // error.
            Assert.Equal((int)SI_ERROR_CODE_T.SI_ERROR_USBZEROPACKET, SIReadStatus(reply, ref count));
        }

        [Fact]
        public void CaptureSetsTheCcdStatus()
        {
            Assert.Equal(Success, SIWritePowerCommand((byte)SI_POWER.SI_POWER_ON));
            Assert.Equal(Success, SITriggerExposure());
            // Triggering an exposure makes EXPOSURE_STARTED the status the wait sees.
            Assert.Equal(Success, SIWaitForCcdStatus(new[] { (byte)SI_CAPTURE.EXPOSURE_STARTED }, 10));
            Assert.Equal(Success, SICaptureNormalImage(out byte[] frame, 6, 8));
            // A frame of 6 rows and 8 columns is 6 * 8 * 3 / 2 = 72 bytes.
            Assert.Equal(6 * 8 * 3 / 2, frame.Length);
            Assert.True(Collected(() => { SICaptureNormalImage(out byte[] normal, 6, 8); return normal; }));
            byte[] status = new byte[1];
            // After the captures, the CCD status reads as a completed normal image, so waiting for
            // a dark-image completion runs out with a timeout.
            Assert.Equal(Success, SIReadCcdStatus(status));
            Assert.Equal((byte)SI_CAPTURE.NORMAL_IMAGE_COMPLETED, status[0]);
            Assert.Equal((int)SI_ERROR_CODE_T.SI_ERROR_TIMEOUT, SIWaitForCcdStatus(new[] { (byte)SI_CAPTURE.DARK_IMAGE_COMPLETED }, 10));
        }

        [Fact]
        public void OffsetCorrectionSubtractsTheDarkFrame()
        {
            Assert.Equal(Success, SIWritePowerCommand((byte)SI_POWER.SI_POWER_ON));
            Assert.Equal(Success, SICaptureDarkImage(out byte[] darkBytes, 6, 8));
            Assert.Equal(Success, SICaptureNormalImage(out byte[] normalBytes, 6, 8));
            var dark = new CImageData(darkBytes, 6, 8);
            var normal = new CImageData(normalBytes, 6, 8);
            var corrected = Image(6, 8, (x, y) => 0);
            // Arguments are output, minuend and subtrahend, so each corrected pixel must equal
            // normal minus dark; the dark check below ensures the subtraction removed something.
            Assert.Equal(Success, SIOffsetCorrection(corrected, normal, dark));
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 8; x++)
                    Assert.Equal(normal.GetPixel(x, y) - dark.GetPixel(x, y), corrected.GetPixel(x, y));
            Assert.True(dark.GetPixel(1, 1) > 0);

            // The result is not below 0.
            Assert.Equal(Success, SIOffsetCorrection(corrected, dark, normal));
            // The call above passes the frames swapped, computing dark minus normal, and the pixel
            // at (7, 5) is expected to read 0.
            Assert.Equal(0, corrected.GetPixel(7, 5));
        }

        [Fact]
        public void DefectCorrectionAveragesTheGoodNeighbours()
        {
            // Pixel values are 10 * x + y, so (2, 1) is 21 and (1, 2) is 12; (1, 1) is then
            // overwritten with the outlier 4000.
            var input = Image(4, 4, (x, y) => 10 * x + y);
            input.PutPixel(1, 1, 4000);
            var output = Image(4, 4, (x, y) => 0);
            // (1, 0) is listed too, so it is left out of (1, 1)'s mean.
            Assert.Equal(Success, SIDefectCorrection(output, input, WriteFile("defects.BPM", "1 1\n1 0\n"), false, 0));
            // Of the eight neighbours of (1, 1), the listed (1, 0) = 10 is dropped; the other
            // seven sum to 78, and integer division by 7 gives 11.
            Assert.Equal((0 + 20 + 1 + 21 + 2 + 12 + 22) / 7, output.GetPixel(1, 1));
            // Pixels not in the file are copied from input unchanged, so (2, 1) keeps 21.
            Assert.Equal(21, output.GetPixel(2, 1));

            // With Bin, the file's coordinates are halved: 2 2 is the pixel at (1, 1).
            Assert.Equal(Success, SIDefectCorrection(output, input, WriteFile("binned.BPM", "2 2\n"), true, 0));
            // Here only (1, 1) is listed, so all eight neighbours count: 88 / 8 = 11.
            Assert.Equal((0 + 10 + 20 + 1 + 21 + 2 + 12 + 22) / 8, output.GetPixel(1, 1));
        }

        [Fact]
        public void HistogramStretchScalesTwelveBitsLogarithmically()
        {
            // Each row holds 100, 1100, 2100 and 3100, so the minimum is 100 and the range is
            // 3000.
            var image = Image(2, 4, (x, y) => 100 + x * 1000);
            Assert.Equal(Success, SIHistogramStretchAndScale(image, 12, 8, 1));
            Assert.Equal(0, image.GetPixel(0, 0));
            Assert.Equal(255, image.GetPixel(3, 1));
            // The expected values fit 255 * ln(v - 100 + 1) / ln(3001), rounded: 100 gives ln 1 =
            // 0, 3100 gives 255, and 1100 gives 255 * ln 1001 / ln 3001.
            Assert.Equal((int)Math.Round(255 * Math.Log(1001) / Math.Log(3001)), image.GetPixel(1, 0));
            Assert.Equal(8, image.NumPixel);
            // The image keeps its 8 pixels, and a last argument of 2 is rejected with NOSUPPORT.
            Assert.Equal((int)SI_ERROR_CODE_T.SI_ERROR_NOSUPPORT, SIHistogramStretchAndScale(image, 12, 8, 2));
        }

        [Fact]
        public void PixelsPackInTwelveBits()
        {
            // 16 bytes for 2 rows with a requested width of 5; the image reports a width of 4, and
            // a later write at x = 4 reads back 0.
            var image = new CImageData(new byte[2 * 8], 2, 5);
            Assert.Equal(4, image.ImageWidth);
            image.PutPixel(2, 1, 0xABC);
            image.PutPixel(3, 1, 0x123);
            // (2, 1) and (3, 1) sit next to each other in the packed line, so rewriting (2, 1)
            // must leave (3, 1) intact.
            image.PutPixel(2, 1, 0xFFF);
            Assert.Equal(0xFFF, image.GetPixel(2, 1));
            Assert.Equal(0x123, image.GetPixel(3, 1));
            image.PutPixel(4, 1, 7);
            Assert.Equal(0, image.GetPixel(4, 1));

            // The native copy is made before the managed fields change, so copying it back
            // restores height 2 and gives NumPixel 0; DestroyCPlusPlusStruct frees it once read.
            IntPtr native = image.ToCPlusPlusStructure();
            image.ImageHeight = 0;
            image.NumPixel = 3;
            image.CopyFromCPlusPlusStruct(native);
            BravirenCImageData.DestroyCPlusPlusStruct(native);
            Assert.Equal(2, image.ImageHeight);
            Assert.Equal(0, image.NumPixel);
            Assert.Equal(8, image.ImageByteCountPerLine);
            // Checks that constructing an image does not leave its byte array held by a GC handle.
            Assert.True(Collected(() => new CImageData(new byte[2 * 8], 2, 4).ImageDataBytes));
        }

        [Fact]
        public void ToBitmapIsInvertedGrayscale()
        {
            // Column 0 gets the low value 10 and column 1 the high value 4000.
            var image = Image(2, 2, (x, y) => x == 0 ? 10 : 4000);
            using (var bitmap = image.ToBitmap())
            {
                Assert.Equal(System.Drawing.Imaging.PixelFormat.Format8bppIndexed, bitmap.PixelFormat);
                // The bitmap is inverted: the low value shows as 255 and the high one as 0 in the
                // red channel.
                Assert.Equal(255, bitmap.GetPixel(0, 1).R);
                Assert.Equal(0, bitmap.GetPixel(1, 1).R);
            }
        }

        [Fact]
        public void EveryErrorCodeHasItsOwnText()
        {
            var texts = new System.Collections.Generic.HashSet<string>();
            // HashSet.Add returns false for a text already seen, so any two codes sharing a
            // message fail the test.
            foreach (int code in Enum.GetValues(typeof(SI_ERROR_CODE_T)))
                Assert.True(texts.Add(SIErrorMessage(code)));
            // A code outside the enum, such as 99, gets the same text as SI_ERROR_UNKNOWN.
            Assert.Equal(SIErrorMessage((int)SI_ERROR_CODE_T.SI_ERROR_UNKNOWN), SIErrorMessage(99));
        }

        [Fact]
        public void ResourcesAndSettingsLoad()
        {
            // The resource image is disposed by using once its width is checked.
            using (var fakexray = xImageDeviceManager.Properties.Resources.fakexray)
                Assert.True(fakexray.Width > 0);
            Assert.NotNull(xImageDeviceManager.Properties.Settings.Default);
        }
    }
}
