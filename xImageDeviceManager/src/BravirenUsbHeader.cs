using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;

namespace xImageDeviceManager
{
    public class BravirenUsbHeader
    {
        public enum SI_OPCODE : int
        {
            XILINX_COMMAND      = 1, /* CCD & XILINX operation commands */
            CCD_COMMAND         = 2,
            CCD_GET_STATUS      = 3, /* Read CCD Status Register */
            DRAM_LINELENGTH     = 4, /* Command to write DRAM Line Length */
            DRAM_LINEADDR       = 5, /* Command to write DRAM Line Address */
            DRAM_UPLOAD         = 6, /* Command to upload line from DRAM */
            DRAM_DOWNLOAD       = 7, /* Command to download line to DRAM */
            POWER_COMMAND       = 8,
            POWER_GET_STATUS    = 9,
            DIAG_COMMAND        = 13,
            ECHO_COMMAND        = 14, /* Response is an ECHO_STATUS packet */
            SOFTWARE_RESET      = 15, /* Software Reset (not power) */

            /// <summary>
            /// Reply codes are their request code with bit 0x80 set: CCD_GET_STATUS 3 answers with
            /// 0x83, POWER_GET_STATUS 9 with 0x89, ECHO_COMMAND 14 with 0x8e and EEPROM_READ 11
            /// with 0x8b.
            /// </summary>
            ERROR_BAD_OPCODE    = 0x80, /* No data returned */
            XILINX_STATUS       = 0x81, /* Xilinx status */
            CCD_STATUS          = 0x83, /* camera status, bits from control hi & lo regs */
            POWER_STATUS        = 0x89, /* PowerCommand: Less than 7.5 volts has been requested to be applied */
            ECHO_STATUS         = 0x8e, /* Data wrote to the ECHO_COMMAND */
            EEPROM_READ         = 11,
            EEPROM_READ_STATUS  = 0x8b
        }/* Op-Codes */

        public enum SI_STATUS : int
        { /* bits set for SI_XILINX_STATUS */
            XILINX_INIT         = 0x01,
            XILINX_DONE         = 0x02,
            XILINX_ERROR        = 0x80, /* ....if done failed, count incremented, not equal zero, or not equal increment count */
            /// <summary>
            /// This shares 0x80 with XILINX_ERROR, so ToString cannot tell the two apart and a
            /// switch cannot carry both as case labels.
            /// </summary>
            EEPROM_READ_ERROR   = 0x80
        }

        /// <summary>
        /// This enum is used in the SICaptureDarkImage and SICaptureNormalImage functions
        /// and can be used to retrieve the status of the capture process.
        /// </summary>
        public enum SI_CAPTURE : int
        {
            EXPOSURE_STARTED        = (0x10),         /* Start image capture.        */
            NORMAL_IMAGE_ACQUIRE_STARTED = (0x30),         /* Start normal image acquire. */
            NORMAL_IMAGE_COMPLETED  = (0x40),         /* Finish normal image acquire */
            DARK_IMAGE_ACQUIRE_STARTED = (0x50),         /* Start dark image acquire.   */
            DARK_IMAGE_COMPLETED    = (0x60),         /* Finish dark image acquire.  */
        }

        public enum SI_CCD_COMMAND : int
        {   /* Operation commands for SI_CCD_COMMAND */
            PORT_DEFAULT    = (0x20),

            PORT_0_A        = (0x25), /* TCD1500A */
            PORT_0_B        = (0x29), /* TCD1500B */
            PORT_0_C        = (0x2d), /* TCD1500C */
            /// <summary>
            /// PORT_0_D has the same value as PORT_0_B2 (0x21), and PORT_1_D the same as PORT_1_B2
            /// (0x23). Each pair compares equal, and ToString may return either name.
            /// </summary>
            PORT_0_D        = (0x21), /* TCD1500D */

            PORT_1_A        = (0x27), /* TCD1600A */
            PORT_1_B        = (0x2b), /* TCD1600B */
            PORT_1_C        = (0x2f), /* TCD1600C */
            PORT_1_D        = (0x23), /* TCD1600D */

            /* Old Socket 7 operation codes for backwards compatibility */
            PORT_0_B2       = (0x21),
            PORT_1_B2       = (0x23),

            PARK            = (0xa0), /* VabArm Only use to park CCD */
            FLUSH           = (0x70), /* VabArm Only use to flush 16 lines */
            /// <summary>
            /// EXPDETnX is 0x80 + n - 1, running from 0x80 for 1x to 0x86 for 7x.
            /// </summary>
            EXPDET1X        = (0x80), /* Exposure Detect */
            EXPDET2X        = (0x81), /* Exposure Detect 2x */
            EXPDET3X        = (0x82), /* Exposure Detect 3x */
            EXPDET4X        = (0x83), /* Exposure Detect 4x */
            EXPDET5X        = (0x84), /* Exposure Detect 5x */
            EXPDET6X        = (0x85), /* Exposure Detect 6x */
            EXPDET7X        = (0x86), /* Exposure Detect 7x */
            TRIGEXP         = (0xf0), /* VabArm Only trigger exposure */
            ADCOFFSET       = (0xb0), /* Adjust ADC offset */

            RESET           = (0xe0)  /* Reset CCD state machine */
        }

#pragma warning disable 1591 // this is required for all enums below. We normally do not use comments to describe those

        public enum SI_ERROR_CODE_T : int
        {
            /// <summary>
            /// Values count up from SI_SUCCESS = 0 to SI_ERROR_UNKNOWN = 31, so inserting or
            /// reordering a member renumbers every member after it.
            /// </summary>
            SI_SUCCESS = 0,
            SI_ERROR_FATAL,
            SI_ERROR_SYSTEM,
            SI_ERROR_MEMORY,
            SI_ERROR_FILEOPEN,
            SI_ERROR_FILEWRITE,
            SI_ERROR_FILEREAD,
            SI_ERROR_FILECLOSE,
            SI_ERROR_FILEFORMAT,
            SI_ERROR_HARDWARE,
            SI_ERROR_LOADXILINX,
            SI_ERROR_XILINXINITLOW,     /* XILINX_INIT_BAR clears way too early     */
            SI_ERROR_XILINXDONELOW,     /* Timeout Waiting for XILINX_DONE_BAR      */
            SI_ERROR_XILINXINITHIGH,     /* XILINX_INIT_BAR set way too early        */
            SI_ERROR_XILINXDONEHIGH,     /* Done appears before init                 */
            SI_ERROR_XILINXERROR,        /* Unspecified Xilinx Error                 */
            SI_ERROR_XILINXCOUNTZERO,    /* Xilinx Answerback count register zero    */
            SI_ERROR_XILINXCOUNTINC,     /* Answerback counter is not initiating it  */
            SI_ERROR_SOFTWARE,
            SI_ERROR_NOTIMPLEMENTED,
            SI_ERROR_NOSUPPORT,
            SI_ERROR_USBBADPIPE,
            SI_ERROR_USBBADOPCODE,
            SI_ERROR_USBZEROPACKET,
            SI_ERROR_USBSHORTPACKET,
            SI_ERROR_USBLONGPACKET,
            SI_ERROR_EEPROMWRITE,
            SI_ERROR_EEPROMREAD,
            SI_ERROR_EEPROMNOTSUPPORTED,
            SI_ERROR_TIMEOUT,
            SI_ERROR_TRYAGAIN,
            SI_ERROR_UNKNOWN
        }

        /// <summary>
        /// SI_POWER_OFF is 0 and SI_POWER_ON is 1.
        /// </summary>
        public enum SI_POWER : int { SI_POWER_OFF, SI_POWER_ON } /* Command to turn on the power */

        public enum SI_USB : int
        {
            RECV_MBOX = 0,          /* Address for Receiving Mailbox */
            TRANS_MBOX = 1,         /* Address for Transmitting MailBox */
            RECV_FIFO = 2,          /* Not Used Yet */
            TRANS_FIFO = 3,         /* Not Used Yet */
            /// <summary>
            /// The two mailbox sizes share the value 8 and the two FIFO sizes share 64, so ToString
            /// on a size may print the other name.
            /// </summary>
            RECV_MBOX_SIZE = 8,     /* Receiving Mailbox size in Bytes */
            TRANS_MBOX_SIZE = 8,    /* Transmitting Mailbox size in Bytes */
            RECV_FIFO_SIZE = 64,    /* Not used Yet */
            TRANS_FIFO_SIZE = 64    /* Not Used Yet */
        }

        public enum SI_REVISION : int
        { /* Hardware Revisions */
            UKNOWN = 0,          /* Not a valid device */
            SERIES_1200 = 1,     /* Series 1200 Hardware */
            SERIES_1600 = 2,     /* Series 1600 Hardware */
            SERIES_1800 = 3      /* Series 1800 Hardware */
        }


        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIUsbReset();
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SICcdReset();
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SITriggerExposure();
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIExposureDetect(byte reg);
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIPark();
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIFlush();
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIOpen(int devnum);
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIClose();
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIInit();
        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIPortSelect(int port, int sensor);

        [DllImport("BravirenUSB.dll", EntryPoint = "SIWaitForCcdStatus", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIWaitForCcdStatus(IntPtr buffer, int count);
        /// <summary>
        /// Waits for a specified CCD status by periodically polling
        /// the CCD status register until it becomes the required value
        /// or a timeout occurs. The status must match exactly or it will
        /// time out.
        /// </summary>
        /// <param name="buffer">The value to compare with the status register</param>
        /// <param name="count">The number of times to poll the status register</param>
        /// <returns>Returns the error status.</returns>
        public static int SIWaitForCcdStatus(byte[] buffer, int count)
        {
            // The buffer is pinned so the native poll reads a fixed address for the whole call.
            GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            int ret = _SIWaitForCcdStatus(pinnedBuffer.AddrOfPinnedObject(), count);
            pinnedBuffer.Free();
            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SICaptureNormalImage", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SICaptureNormalImage(IntPtr buffer, int height, int width);
        /// <summary>
        /// Gets a normal image
        /// </summary>
        /// <param name="rawImage">Output - memory representation of image</param>
        /// <param name="height">Height of image</param>
        /// <param name="width">Width of image</param>
        /// <returns></returns>
        public static int SICaptureNormalImage(out byte[] rawImage, int height, int width)
        {
            // Example: 1000 x 1024 = 1,024,000 pixels need 1,536,000 bytes. 3 * pixelCount must
            // fit in an int, which limits a frame to about 715 million pixels.
            int pixelCount = height * width; // number of pixels in the image
            // number of bytes required to fit pixel data:
            // each pixel is 12 bits, so two pixels share three bytes
            int byteCount = (3 * pixelCount) / 2; // number of bytes
            rawImage = new byte[byteCount];
            // rawImage is allocated and assigned before the call, so it is non-null even when the
            // capture returns an error code.
            GCHandle pinnedImage = GCHandle.Alloc(rawImage, GCHandleType.Pinned);
            int ret = _SICaptureNormalImage(pinnedImage.AddrOfPinnedObject(), height, width);
            pinnedImage.Free();

            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SICaptureDarkImage", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SICaptureDarkImage(IntPtr buffer, int height, int width);
        /// <summary>
        /// Gets a dark image
        /// </summary>
        /// <param name="rawImage">Output - memory representation of image</param>
        /// <param name="height">Height of image</param>
        /// <param name="width">Width of image</param>
        /// <returns></returns>
        public static int SICaptureDarkImage(out byte[] rawImage, int height, int width)
        {
            // Same sizing as SICaptureNormalImage, so a dark frame and a normal frame of equal
            // size have equal byte counts.
            int pixelCount = height * width; // number of pixels in the image
            // number of bytes required to fit pixel data:
            // each pixel is 12 bits, so two pixels share three bytes
            int byteCount = (3 * pixelCount) / 2; // number of bytes
            rawImage = new byte[byteCount];
            GCHandle pinnedImage = GCHandle.Alloc(rawImage, GCHandleType.Pinned);
            int ret = _SICaptureDarkImage(pinnedImage.AddrOfPinnedObject(), height, width);
            pinnedImage.Free();
            return ret;
        }

        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIWritePowerCommand(byte reg);

        [DllImport("BravirenUSB.dll", EntryPoint = "SIReadMCSFile", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIReadMCSFile(IntPtr filename, IntPtr buffer, ref int count);

        public static int SIReadMCSFile(string filename, out byte[] buffer, ref int count)
        {
            // The buffer is sized from count on entry, and a negative count makes the allocation
            // throw.
            buffer = new byte[count];
            GCHandle pinnedFilename = GCHandle.Alloc(Encoding.ASCII.GetBytes(filename + "\0"), GCHandleType.Pinned);
            GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            int ret = _SIReadMCSFile(pinnedFilename.AddrOfPinnedObject(), pinnedBuffer.AddrOfPinnedObject(), ref count);
            pinnedFilename.Free();
            pinnedBuffer.Free();
            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SILoadXilinx", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SILoadXilinx(IntPtr buffer, int count);

        public static int SILoadXilinx(byte[] buffer)
        {
            // The whole array is sent, and its Length is the count given to the library.
            GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            int ret = _SILoadXilinx(pinnedBuffer.AddrOfPinnedObject(), buffer.Length);
            pinnedBuffer.Free();
            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SIErrorMessage", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static IntPtr _SIErrorMessage(int error_code);

        public static string SIErrorMessage(int error_code)
        {
            // PtrToStringAnsi copies the native text into a managed string and returns null for a
            // zero pointer. The native string is not released here.
            return Marshal.PtrToStringAnsi(_SIErrorMessage(error_code));
        }


        [DllImport("BravirenUSB.dll", EntryPoint = "SIWriteCommand", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIWriteCommand(IntPtr buffer, int count);

        public static int SIWriteCommand(byte[] buffer, int count)
        {
            // count is passed as given and is not checked against buffer.Length.
            GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            int ret = _SIWriteCommand(pinnedBuffer.AddrOfPinnedObject(), count);
            pinnedBuffer.Free();
            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SIOffsetCorrection", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIOffsetCorrection(IntPtr ImageRet, IntPtr ImageNormal, IntPtr ImageDark);
        /// <summary>
        /// Subtracts a Dark Image from an input Image
        /// </summary>
        /// <param name="ImageRet">Returns the corrected image</param>
        /// <param name="ImageNormal">The image to correct</param>
        /// <param name="ImageDark">The image to subtract form ImageNormal</param>
        /// <returns>A Braviren code error/success code</returns>
        public static int SIOffsetCorrection(CImageData ImageRet, CImageData ImageNormal, CImageData ImageDark)
        {
            // Each image becomes its own unmanaged structure and is freed right after the call, so
            // the native function must not keep these pointers.
            IntPtr ptrRet = ImageRet.ToCPlusPlusStructure();
            IntPtr ptrNormal = ImageNormal.ToCPlusPlusStructure();
            IntPtr ptrDark = ImageDark.ToCPlusPlusStructure();
            // Results come out only through the buffers behind ImageData. Unlike in
            // SIHistogramStretchAndScale, ImageRet's managed fields are not refreshed from the
            // native structure.
            int ret = _SIOffsetCorrection(ptrRet, ptrNormal, ptrDark);
            // The images stay reachable until the call returns, so their finalizers cannot unpin
            // the buffers that the native structures point to.
            GC.KeepAlive(ImageRet);
            GC.KeepAlive(ImageNormal);
            GC.KeepAlive(ImageDark);
            BravirenCImageData.DestroyCPlusPlusStruct(ptrRet);
            BravirenCImageData.DestroyCPlusPlusStruct(ptrNormal);
            BravirenCImageData.DestroyCPlusPlusStruct(ptrDark);
            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SIDefectCorrection", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIDefectCorrection(IntPtr ImageRet, IntPtr ImageIn, IntPtr filename, bool Bin, byte TypeSensor);

        /// <summary>
        /// Corrects defects (pixels with different characteristics than the ones around them) in an image.
        /// This requires a .BPM file which stores the location and type of the defect pixels for the CCD.
        /// </summary>
        /// <param name="ImageRet">Returns the new image</param>
        /// <param name="ImageIn">The image to correct</param>
        /// <param name="filename">Location of the .BPM file</param>
        /// <param name="Bin">Something to do with specifying the binning mode</param>
        /// <param name="TypeSensor">The CCD TypeSensor returned when intializing the usb device</param>
        /// <returns>An error code</returns>
        public static int SIDefectCorrection(CImageData ImageRet, CImageData ImageIn, string filename, bool Bin, byte TypeSensor)
        {
            // Bin is marshaled as a 4-byte Win32 BOOL by default. The filename is sent as
            // NUL-terminated ASCII bytes, and characters outside ASCII become '?'.
            IntPtr ptrImageIn = ImageIn.ToCPlusPlusStructure();
            IntPtr ptrImageRet = ImageRet.ToCPlusPlusStructure();
            GCHandle pinnedFilename = GCHandle.Alloc(Encoding.ASCII.GetBytes(filename + "\0"), GCHandleType.Pinned);
            int ret = _SIDefectCorrection(
                ptrImageRet,
                ptrImageIn,
                pinnedFilename.AddrOfPinnedObject(),
                Bin, TypeSensor);
            pinnedFilename.Free();
            GC.KeepAlive(ImageIn);
            GC.KeepAlive(ImageRet);

            BravirenCImageData.DestroyCPlusPlusStruct(ptrImageIn);
            BravirenCImageData.DestroyCPlusPlusStruct(ptrImageRet);
            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SIHistogramStretchAndScale", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIHistogramStretchAndScale(IntPtr img, byte scaleFrom, byte scaleTo, byte algorithm);
        /// <summary>
        /// Stretches the histogram and scales the 12 bits per pixel. The only mode
        /// currently supported is the Logarithmic
        /// mode (algorithm = 1). scaleFrom is number of bits per pixel from (12).
        /// scaleTo is the number of bits per pixel to (8, since standard bitmaps use 
        /// 1 byte per pixel).
        /// </summary>
        /// <param name="img">The image to operate on (in place).</param>
        /// <param name="scaleFrom">The number of bits per pixel in the input
        /// </param>
        /// <param name="scaleTo">The number of bits per pixel in the output.</param>
        /// <param name="algorithm">The mode of operation of the algorithm.
        /// Only logarithmic is currently supported.</param>
        /// <returns>An error code</returns>
        public static int SIHistogramStretchAndScale(CImageData img, byte scaleFrom, byte scaleTo, byte algorithm)
        {
            IntPtr ptrimg = img.ToCPlusPlusStructure();
            int ret = _SIHistogramStretchAndScale(ptrimg, scaleFrom, scaleTo, algorithm);
            // Copy back before destroying the structure, because after DestroyCPlusPlusStruct the
            // pointer no longer refers to valid memory.
            img.CopyFromCPlusPlusStruct(ptrimg);
            BravirenCImageData.DestroyCPlusPlusStruct(ptrimg);
            return ret;
        }
        
        /// <summary>
        /// This field order is repeated by hand in ToCPlusPlusStructure and
        /// CopyFromCPlusPlusStruct, so all three must change together.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public class CBaseImageData
        {
            public int ImageHeight;
            public int ImageWidth;
            public CBaseImageData(int height, int width)
            {
                ImageHeight = height;
                // Pixels are stored in pairs, so the width is rounded down to even: 1025 becomes
                // 1024.
                ImageWidth = width & ~1; // make sure it's even, disable lower bit
            }

            /// <summary>
            /// The base versions write nothing and read 0. CImageData supplies the packed 12-bit
            /// versions.
            /// </summary>
            public virtual void PutPixel(int x, int y, ushort pixel)
            {

            }

            public virtual ushort GetPixel(int x, int y)
            {
                return 0;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public class BravirenCImageData : CBaseImageData
        {
            public IntPtr ImageData;
            public int ImageByteCount;
            public int ImageByteCountPerLine;
            public double NumPixel = 0;

            delegate void PutPixelDelegate(int x, int y, ushort pixel);
            delegate ushort GetPixelDelegate(int x, int y);

            /// <summary>
            /// The delegates are kept in fields so they stay reachable while this object lives. A
            /// function pointer from GetFunctionPointerForDelegate is valid only while its delegate
            /// has not been collected.
            /// </summary>
            PutPixelDelegate putPixelDelegate;
            GetPixelDelegate getPixelDelegate;

            public BravirenCImageData(int height, int width)
                : base(height, width)
            {
                // These bind to the virtual methods, so a CImageData instance puts its own
                // packed-pixel overrides into the method table.
                putPixelDelegate = new PutPixelDelegate(PutPixel);
                getPixelDelegate = new GetPixelDelegate(GetPixel);
            }

            /// <summary>
            /// Builds an unmanaged copy of this object laid out as a native object: a pointer to a
            /// method table first, then ImageHeight, ImageWidth, ImageData, ImageByteCount,
            /// ImageByteCountPerLine and NumPixel, in that order. The caller owns the result and
            /// must pass it to DestroyCPlusPlusStruct exactly once.
            /// </summary>
            public IntPtr ToCPlusPlusStructure()
            {
                int size = Marshal.SizeOf(typeof(BravirenCImageData));
                IntPtr structPtr = Marshal.AllocHGlobal(size);
                unsafe
                {
                    byte* structBuffer = (byte*)structPtr.ToPointer();
                    // create the pointer to the member methods of the class
                    // which we'll destroy when the structure is destroyed
                    IntPtr classMethods = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * 3);
                    byte* methodBuffer = (byte*)classMethods.ToPointer();
                    // Table slot 0 stays zero, and PutPixel and GetPixel follow in slots 1 and 2.
                    // The order of the three slots must stay as written.
                    Marshal.Copy(new IntPtr[] { IntPtr.Zero }, 0, (IntPtr)(methodBuffer), 1);
                    methodBuffer += Marshal.SizeOf(typeof(IntPtr)); // next member
                    IntPtr putPixelPtr = Marshal.GetFunctionPointerForDelegate(putPixelDelegate);
                    Marshal.Copy(new IntPtr[] { putPixelPtr }, 0, (IntPtr)(methodBuffer), 1);
                    methodBuffer += Marshal.SizeOf(putPixelPtr); // next member
                    IntPtr getPixelPtr = Marshal.GetFunctionPointerForDelegate(getPixelDelegate);
                    Marshal.Copy(new IntPtr[] { getPixelPtr }, 0, (IntPtr)(methodBuffer), 1);
                    methodBuffer += Marshal.SizeOf(getPixelPtr); // next member
                    // now copy the pointer to the methods we created to our original structure
                    Marshal.Copy(new IntPtr[] { classMethods }, 0, (IntPtr)(structBuffer), 1);
                    structBuffer += Marshal.SizeOf(classMethods); // next member
                    // Copy CBaseImageData's members
                    Marshal.Copy(new int[] { ImageHeight }, 0, (IntPtr)(structBuffer), 1);
                    structBuffer += Marshal.SizeOf(ImageHeight); // next member
                    Marshal.Copy(new int[] { ImageWidth }, 0, (IntPtr)(structBuffer), 1);
                    structBuffer += Marshal.SizeOf(ImageWidth); // next member
                    // Copy BravirenCImageData's members
                    Marshal.Copy(new IntPtr[] { ImageData }, 0, (IntPtr)(structBuffer), 1);
                    structBuffer += Marshal.SizeOf(ImageData); // next member
                    Marshal.Copy(new int[] { ImageByteCount }, 0, (IntPtr)(structBuffer), 1);
                    structBuffer += Marshal.SizeOf(ImageByteCount); // next member
                    Marshal.Copy(new int[] { ImageByteCountPerLine }, 0, (IntPtr)(structBuffer), 1);
                    structBuffer += Marshal.SizeOf(ImageByteCountPerLine); // next member
                    // No padding is written between fields. This lines up only because every field
                    // already sits on its natural alignment: the double lands at offset 24 in a
                    // 32-bit process and at offset 32 in a 64-bit one.
                    Marshal.Copy(new double[] { NumPixel }, 0, (IntPtr)(structBuffer), 1);
                    structBuffer += Marshal.SizeOf(NumPixel); // next member
                }
                return structPtr;
            }


            /// <summary>
            /// Reads the fields back in the order ToCPlusPlusStructure wrote them and skips the
            /// method table pointer, so any field the native call changed shows up here. A layout
            /// change must be made in both methods together.
            /// </summary>
            public void CopyFromCPlusPlusStruct(IntPtr cPlusPlusStruct)
            {
                unsafe
                {
                    byte* buffer = (byte*)cPlusPlusStruct.ToPointer();
                    buffer += Marshal.SizeOf(typeof(IntPtr));
                    int[] intBuf = new int[1];
                    Marshal.Copy((IntPtr)buffer, intBuf, 0, 1);
                    ImageHeight = intBuf[0];
                    buffer += Marshal.SizeOf(ImageHeight);
                    Marshal.Copy((IntPtr)buffer, intBuf, 0, 1);
                    ImageWidth = intBuf[0];
                    buffer += Marshal.SizeOf(ImageWidth);
                    // copy pointers
                    IntPtr[] ptrBuf = new IntPtr[1];
                    Marshal.Copy((IntPtr)buffer, ptrBuf, 0, 1);
                    ImageData = ptrBuf[0];
                    buffer += Marshal.SizeOf(ImageData);
                    // copy integers
                    Marshal.Copy((IntPtr)buffer, intBuf, 0, 1);
                    ImageByteCount = intBuf[0];
                    buffer += Marshal.SizeOf(ImageByteCount);
                    Marshal.Copy((IntPtr)buffer, intBuf, 0, 1);
                    ImageByteCountPerLine = intBuf[0];
                    buffer += Marshal.SizeOf(ImageByteCountPerLine);
                    // copy doubles
                    double[] dBuf = new double[1];
                    Marshal.Copy((IntPtr)buffer, dBuf, 0, 1);
                    NumPixel = dBuf[0];
                    buffer += Marshal.SizeOf(NumPixel);
                }

            }
            /// <summary>
            /// Frees the method table whose address is stored in the first slot, then the block
            /// itself. The table address has to be read before the block is released.
            /// </summary>
            public static void DestroyCPlusPlusStruct(IntPtr cPlusPlusStruct)
            {
                unsafe
                {
                    IntPtr* classVars = (IntPtr*)cPlusPlusStruct.ToPointer();
                    IntPtr vtable = *classVars;
                    Marshal.FreeHGlobal(vtable);
                    Marshal.FreeHGlobal(cPlusPlusStruct);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public class CImageData : BravirenCImageData
        {
            public byte[] ImageDataBytes;
            private GCHandle pinnedBuffer;
            private static System.Drawing.Imaging.ColorPalette grayScalePalette;
            public CImageData(byte[] buffer, int height, int width)
                : base(height, width)
            {
                // The buffer is pinned so the address in ImageData stays fixed while this object
                // lives; the finalizer unpins it. Native code writes through that address, while
                // GetPixel and PutPixel work on the same array through ImageDataBytes.
                pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                ImageData = pinnedBuffer.AddrOfPinnedObject();
                // Each line holds 1.5 bytes per pixel, rounded up. Example: width 1024 gives 1536
                // bytes per line, and with height 1000 ImageByteCount is 1,536,000. That is the
                // same size SICaptureNormalImage allocates for such a frame.
                ImageByteCountPerLine = (int)Math.Ceiling(width * 1.5f);
                ImageByteCount = height * ImageByteCountPerLine;
                ImageDataBytes = buffer;
                // The palette is built once and shared by every bitmap ToBitmap returns.
                if (grayScalePalette == null)
                {
                    grayScalePalette = GetGreyScalePalette();
                }
            }

            ~CImageData()
            {
                pinnedBuffer.Free();
            }

            public override void PutPixel(int x, int y, ushort pixel)
            {
                // Coordinates outside the image are ignored without error.
                if (x < ImageWidth && x >= 0 && y < ImageHeight && y >= 0)
                {
                    // Two 12-bit pixels share three bytes, so a pair starts at 3/2 of its even x.
                    // Example: x = 5, y = 2 in rows of 1536 bytes gives 2 * 1536 + 4 * 3 / 2 =
                    // 3078.
                    int byteIndex = y * (ImageByteCountPerLine) + ((x & ~1) * 3 / 2);
                    if ((x & 1) == 1)
                    {
                        // For an odd pixel, bits 8-11 go in the low nibble of the middle byte and
                        // bits 0-7 in the third byte. The high nibble of the middle byte is kept
                        // for the even neighbour. Example: 0x123 gives low nibble 0x1 and third
                        // byte 0x23. Bits above 11 are dropped.
                        ImageDataBytes[byteIndex + 1] = (byte)(ImageDataBytes[byteIndex + 1] - ImageDataBytes[byteIndex + 1] % 16 | (pixel / 256) % 16);
                        ImageDataBytes[byteIndex + 2] = (byte)((pixel) % 256);
                    }
                    else
                    {
                        // For an even pixel, bits 8-11 go in the high nibble of the middle byte
                        // and bits 0-7 in the first byte. The low nibble is kept for the odd
                        // neighbour. Example: 0xABC gives high nibble 0xA and first byte 0xBC.
                        // Bits above 11 are dropped.
                        ImageDataBytes[byteIndex + 1] = (byte)(((pixel / 256) * 16) % 256 | ImageDataBytes[byteIndex + 1] % 16);
                        ImageDataBytes[byteIndex] = (byte)((pixel) % 256);
                    }
                }
            }

            public override ushort GetPixel(int x, int y)
            {
                // Coordinates outside the image read as 0.
                if (x < ImageWidth && x >= 0 && y < ImageHeight && y >= 0)
                {
                    // when x &~ 1 == 0 it means we're on an even pixel
                    ushort pixel = 0;
                    int byteIndex = y * (ImageByteCountPerLine) + ((x & ~1) * 3 / 2);
                    // Example: with bytes 0xBC, 0xA1, 0x23 the even pixel reads (0xA0 * 16) | 0xBC
                    // = 0xABC and the odd pixel reads 0x1 * 256 | 0x23 = 0x123.
                    if ((x & 1) == 1)
                    {
                        pixel = (ushort)((ImageDataBytes[byteIndex + 1] % 16) * 256 | (ImageDataBytes[byteIndex + 2]));
                    }
                    else
                    {
                        // the upper nibble of the shared byte holds the high bits of the even pixel
                        pixel = (ushort)(((ImageDataBytes[byteIndex + 1] - ImageDataBytes[byteIndex + 1] % 16) * 16) | (ImageDataBytes[byteIndex]));
                    }
                    return pixel;
                }
                return 0;
            }

            private static System.Drawing.Imaging.ColorPalette GetGreyScalePalette()
            {
                // ColorPalette has no public constructor, so one is taken from a throwaway 8bpp
                // bitmap. The palette copy stays usable after that bitmap is disposed.
                System.Drawing.Bitmap backingImage = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed); // need to start with a source
                System.Drawing.Imaging.ColorPalette palette = backingImage.Palette;
                backingImage.Dispose();
                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
                }
                return palette;
            }

            public unsafe System.Drawing.Bitmap ToBitmap()
            {
                // The stretch to 8 bits runs on this image before any pixel is read. Any nonzero
                // code aborts with the library's message text.
                int ret = BravirenUsbHeader.SIHistogramStretchAndScale(this, 12, 8, 1);
                if (ret != (int)SI_ERROR_CODE_T.SI_SUCCESS) // check for errors
                {
                    throw new Exception("Failed to perform histogram stretch and scale: " + SIErrorMessage(ret));
                }
                System.Drawing.Bitmap result = new System.Drawing.Bitmap(ImageWidth, ImageHeight, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                // The palette must be assigned as a whole, because Bitmap.Palette returns a copy
                // and changing its entries in place would not reach the bitmap.
                result.Palette = grayScalePalette;
                System.Drawing.Imaging.BitmapData resultData = result.LockBits(
                    new System.Drawing.Rectangle(0, 0, result.Width, result.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadWrite,
                    result.PixelFormat);
                byte* block = (byte*)resultData.Scan0.ToPointer();
                // now we have to invert the pixels
                for (int i = 0; i < resultData.Height; i++)
                {
                    for (int j = 0; j < resultData.Width; j++)
                    {
                        // Rows are addressed by Stride rather than Width because 8bpp bitmap rows
                        // are padded to a multiple of four bytes: width 1023 gives a stride of
                        // 1024. Subtracting from 255 inverts the grayscale.
                        block[i * resultData.Stride + j] = (byte)(255 - GetPixel(j, i));
                    }
                }
                result.UnlockBits(resultData);
                return result;
            }
        }


        [DllImport("BravirenUSB.dll", EntryPoint = "SIReadCcdStatus", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIReadCcdStatus(IntPtr reg);

        public static int SIReadCcdStatus(byte[] reg) 
        {
            GCHandle pinnedReg = GCHandle.Alloc(reg, GCHandleType.Pinned);
            int ret = _SIReadCcdStatus(pinnedReg.AddrOfPinnedObject());
            pinnedReg.Free();
            return ret;
        }

        [DllImport("BravirenUSB.dll", EntryPoint = "SIReadStatus", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private extern static int _SIReadStatus(IntPtr buffer, ref int count);

        public static int SIReadStatus(byte[] buffer, ref int count)
        {
            GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            int ret = _SIReadStatus(pinnedBuffer.AddrOfPinnedObject(), ref count);
            pinnedBuffer.Free();
            return ret;
        }

        [DllImport("BravirenUSB.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public extern static int SIGetHardwareRevision();
    }
}
