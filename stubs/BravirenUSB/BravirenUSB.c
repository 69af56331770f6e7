/*
 * Stand-in for BravirenUSB.dll, the native driver of the USB X-ray sensor, which is not on these
 * machines. It is built as libBravirenUSB.so, which Mono loads for DllImport("BravirenUSB.dll").
 * The device is a plain simulation of one sensor, number 0, with its state kept here; the image
 * routines do the real work on the structures that BravirenUsbHeader's ToCPlusPlusStructure builds.
 * Written from the callers in BravirenUsbHeader.cs, their enums and comments.
 */
#include <ctype.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* SI_ERROR_CODE_T */
enum {
    SI_SUCCESS = 0, SI_ERROR_FATAL, SI_ERROR_SYSTEM, SI_ERROR_MEMORY, SI_ERROR_FILEOPEN,
    SI_ERROR_FILEWRITE, SI_ERROR_FILEREAD, SI_ERROR_FILECLOSE, SI_ERROR_FILEFORMAT,
    SI_ERROR_HARDWARE, SI_ERROR_LOADXILINX, SI_ERROR_XILINXINITLOW, SI_ERROR_XILINXDONELOW,
    SI_ERROR_XILINXINITHIGH, SI_ERROR_XILINXDONEHIGH, SI_ERROR_XILINXERROR,
    SI_ERROR_XILINXCOUNTZERO, SI_ERROR_XILINXCOUNTINC, SI_ERROR_SOFTWARE, SI_ERROR_NOTIMPLEMENTED,
    SI_ERROR_NOSUPPORT, SI_ERROR_USBBADPIPE, SI_ERROR_USBBADOPCODE, SI_ERROR_USBZEROPACKET,
    SI_ERROR_USBSHORTPACKET, SI_ERROR_USBLONGPACKET, SI_ERROR_EEPROMWRITE, SI_ERROR_EEPROMREAD,
    SI_ERROR_EEPROMNOTSUPPORTED, SI_ERROR_TIMEOUT, SI_ERROR_TRYAGAIN, SI_ERROR_UNKNOWN
};

static const char *error_messages[] = {
    "Success",
    "Fatal error",
    "System error",
    "Out of memory",
    "The file could not be opened",
    "The file could not be written",
    "The file could not be read",
    "The file could not be closed",
    "The file format is not valid",
    "Hardware error: the sensor is not open or does not answer",
    "The Xilinx firmware could not be loaded",
    "XILINX_INIT_BAR cleared too early",
    "Timeout waiting for XILINX_DONE_BAR",
    "XILINX_INIT_BAR set too early",
    "XILINX_DONE appeared before init",
    "Unspecified Xilinx error",
    "Xilinx answerback count register is zero",
    "Xilinx answerback counter is not incrementing",
    "Software error",
    "Not implemented",
    "Not supported",
    "USB: bad pipe",
    "USB: bad opcode",
    "USB: zero-length packet",
    "USB: short packet",
    "USB: packet too long",
    "EEPROM write error",
    "EEPROM read error",
    "EEPROM not supported",
    "Timeout",
    "Try again",
    "Unknown error"
};

/* Op-codes, capture states and CCD commands used here (SI_OPCODE, SI_CAPTURE, SI_CCD_COMMAND) */
enum { XILINX_COMMAND = 1, CCD_COMMAND = 2, CCD_GET_STATUS = 3, POWER_COMMAND = 8,
       POWER_GET_STATUS = 9, ECHO_COMMAND = 14, ERROR_BAD_OPCODE = 0x80 };
enum { XILINX_INIT = 0x01, XILINX_DONE = 0x02 };
enum { EXPOSURE_STARTED = 0x10, NORMAL_IMAGE_COMPLETED = 0x40, DARK_IMAGE_COMPLETED = 0x60 };
enum { PARK = 0xa0, FLUSH = 0x70, EXPDET1X = 0x80, EXPDET7X = 0x86, TRIGEXP = 0xf0,
       RESET = 0xe0 };
enum { MBOX_SIZE = 8, SERIES_1600 = 2 };

/* The native image object: a method table (slot 0 empty, then PutPixel and GetPixel), then the
 * fields in the order ToCPlusPlusStructure writes them. */
typedef void (*put_pixel_t)(int x, int y, unsigned short pixel);
typedef unsigned short (*get_pixel_t)(int x, int y);
typedef struct {
    void **methods;
    int ImageHeight;
    int ImageWidth;
    unsigned char *ImageData;
    int ImageByteCount;
    int ImageByteCountPerLine;
    double NumPixel;
} image_t;

#define PUT(img, x, y, v) ((put_pixel_t)(img)->methods[1])((x), (y), (v))
#define GET(img, x, y) ((get_pixel_t)(img)->methods[2])((x), (y))

/* The simulated sensor */
static int is_open, power, ccd_status, ccd_command, port, sensor, xilinx_status;
static unsigned char reply[MBOX_SIZE];
static int reply_count;

static int run_ccd_command(unsigned char command)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    if (command == TRIGEXP && !power)
        return SI_ERROR_HARDWARE;
    ccd_command = command;
    if (command == RESET)
        ccd_status = 0;
    else if (command == TRIGEXP)
        ccd_status = EXPOSURE_STARTED;
    return SI_SUCCESS;
}

const char *SIErrorMessage(int error_code)
{
    if (error_code < SI_SUCCESS || error_code > SI_ERROR_UNKNOWN)
        error_code = SI_ERROR_UNKNOWN;
    return error_messages[error_code];
}

int SIOpen(int devnum)
{
    if (devnum != 0)
        return SI_ERROR_HARDWARE;
    is_open = 1;
    return SI_SUCCESS;
}

int SIClose(void)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    is_open = power = ccd_status = xilinx_status = reply_count = 0;
    return SI_SUCCESS;
}

int SIInit(void) { return run_ccd_command(RESET); }
int SIUsbReset(void) { reply_count = 0; return run_ccd_command(RESET); }
int SICcdReset(void) { return run_ccd_command(RESET); }
int SIPark(void) { return run_ccd_command(PARK); }
int SIFlush(void) { return run_ccd_command(FLUSH); }
int SITriggerExposure(void) { return run_ccd_command(TRIGEXP); }

int SIGetHardwareRevision(void)
{
    return is_open ? SERIES_1600 : 0;
}

int SIExposureDetect(unsigned char reg)
{
    if (reg < EXPDET1X || reg > EXPDET7X)
        return SI_ERROR_NOSUPPORT;
    return run_ccd_command(reg);
}

/* Port 0 is the TCD1500 socket and port 1 the TCD1600; sensors A to D are 0 to 3. */
int SIPortSelect(int new_port, int new_sensor)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    if (new_port < 0 || new_port > 1 || new_sensor < 0 || new_sensor > 3)
        return SI_ERROR_NOSUPPORT;
    port = new_port;
    sensor = new_sensor;
    return SI_SUCCESS;
}

int SIWritePowerCommand(unsigned char reg)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    if (reg > 1)
        return SI_ERROR_NOSUPPORT;
    power = reg;
    return SI_SUCCESS;
}

int SIReadCcdStatus(unsigned char *reg)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    reg[0] = (unsigned char)ccd_status;
    return SI_SUCCESS;
}

int SIWaitForCcdStatus(unsigned char *buffer, int count)
{
    unsigned char status;
    for (int i = 0; i < count; i++) {
        int ret = SIReadCcdStatus(&status);
        if (ret != SI_SUCCESS)
            return ret;
        if (status == buffer[0])
            return SI_SUCCESS;
    }
    return SI_ERROR_TIMEOUT;
}

/* The transmitting mailbox: byte 0 is the op-code, the rest its data. A request's reply waits in
 * the receiving mailbox with the request code | 0x80. */
int SIWriteCommand(unsigned char *buffer, int count)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    if (count <= 0)
        return SI_ERROR_USBZEROPACKET;
    if (count > MBOX_SIZE)
        return SI_ERROR_USBLONGPACKET;
    reply_count = 0;
    switch (buffer[0]) {
    case ECHO_COMMAND:
        memcpy(reply, buffer, count);
        reply_count = count;
        break;
    case XILINX_COMMAND:
    case CCD_GET_STATUS:
    case POWER_GET_STATUS:
        reply[1] = (unsigned char)(buffer[0] == XILINX_COMMAND ? xilinx_status
                                   : buffer[0] == CCD_GET_STATUS ? ccd_status : power);
        reply_count = 2;
        break;
    case CCD_COMMAND:
        return count < 2 ? SI_ERROR_USBSHORTPACKET : run_ccd_command(buffer[1]);
    case POWER_COMMAND:
        return count < 2 ? SI_ERROR_USBSHORTPACKET : SIWritePowerCommand(buffer[1]);
    default:
        reply[0] = ERROR_BAD_OPCODE;
        reply_count = 1;
        return SI_SUCCESS;
    }
    reply[0] = buffer[0] | 0x80;
    return SI_SUCCESS;
}

int SIReadStatus(unsigned char *buffer, int *count)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    if (*count > MBOX_SIZE)
        return SI_ERROR_USBLONGPACKET;
    if (reply_count == 0 || *count <= 0)
        return SI_ERROR_USBZEROPACKET;
    if (*count < reply_count)
        return SI_ERROR_USBSHORTPACKET;
    memcpy(buffer, reply, reply_count);
    *count = reply_count;
    reply_count = 0;
    return SI_SUCCESS;
}

static int hex_byte(const char *text)
{
    char digits[3] = { text[0], text[1], 0 };
    char *end;
    long value = strtol(digits, &end, 16);
    return isxdigit((unsigned char)digits[0]) && end == digits + 2 ? (int)value : -1;
}

/* Reads the data records of an Intel HEX (.mcs) file, at most *count bytes, and writes back how
 * many were read. */
int SIReadMCSFile(const char *filename, unsigned char *buffer, int *count)
{
    char line[600];
    int read = 0, ret = SI_ERROR_FILEFORMAT;
    FILE *file = fopen(filename, "r");
    if (!file)
        return SI_ERROR_FILEOPEN;
    while (fgets(line, sizeof line, file)) {
        size_t length = strcspn(line, "\r\n");
        int bytes[sizeof line / 2], n, i, sum = 0;
        if (length == 0)
            continue;
        if (line[0] != ':' || length < 11 || (length - 1) % 2)
            break;
        n = (int)(length - 1) / 2;
        for (i = 0; i < n && (bytes[i] = hex_byte(line + 1 + 2 * i)) >= 0; i++)
            sum += bytes[i];
        if (i < n || (sum & 0xff) != 0 || bytes[0] != n - 5)
            break;
        if (bytes[3] == 1) {
            ret = SI_SUCCESS;
            break;
        }
        if (bytes[3] == 0)
            for (i = 0; i < bytes[0] && read < *count; i++)
                buffer[read++] = (unsigned char)bytes[4 + i];
        else if (bytes[3] != 2 && bytes[3] != 4)
            break;
    }
    fclose(file);
    *count = read;
    return ret;
}

int SILoadXilinx(unsigned char *buffer, int count)
{
    if (!is_open)
        return SI_ERROR_HARDWARE;
    if (!buffer || count <= 0)
        return SI_ERROR_LOADXILINX;
    xilinx_status = XILINX_INIT | XILINX_DONE;
    return SI_SUCCESS;
}

/* The fixed offset pattern of the dark frame, and the signal that a normal frame adds to it. */
static int dark_level(int x, int y) { return 100 + (x * 7 + y * 13) % 32; }
static int signal_level(int x, int y, int height, int width)
{
    return 3000 * (x + y) / (width + height);
}

static int capture(unsigned char *buffer, int height, int width, int normal)
{
    int line = (width & ~1) * 3 / 2;
    if (!is_open || !power)
        return SI_ERROR_HARDWARE;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < (width & ~1); x++) {
            int pixel = dark_level(x, y) + (normal ? signal_level(x, y, height, width) : 0);
            unsigned char *pair = buffer + y * line + x / 2 * 3;
            if (x & 1) {
                pair[1] = (pair[1] & 0xf0) | (pixel >> 8);
                pair[2] = pixel & 0xff;
            } else {
                pair[0] = pixel & 0xff;
                pair[1] = (pair[1] & 0x0f) | (pixel >> 8 << 4);
            }
        }
    ccd_status = normal ? NORMAL_IMAGE_COMPLETED : DARK_IMAGE_COMPLETED;
    return SI_SUCCESS;
}

int SICaptureNormalImage(unsigned char *buffer, int height, int width)
{
    return capture(buffer, height, width, 1);
}

int SICaptureDarkImage(unsigned char *buffer, int height, int width)
{
    return capture(buffer, height, width, 0);
}

int SIOffsetCorrection(image_t *ImageRet, image_t *ImageNormal, image_t *ImageDark)
{
    for (int y = 0; y < ImageRet->ImageHeight; y++)
        for (int x = 0; x < ImageRet->ImageWidth; x++) {
            int value = GET(ImageNormal, x, y) - GET(ImageDark, x, y);
            PUT(ImageRet, x, y, (unsigned short)(value < 0 ? 0 : value));
        }
    return SI_SUCCESS;
}

/* The .BPM file lists one defective pixel a line as "x y". */
int SIDefectCorrection(image_t *ImageRet, image_t *ImageIn, const char *filename, int Bin,
                       unsigned char TypeSensor)
{
    int width = ImageIn->ImageWidth, height = ImageIn->ImageHeight, x, y;
    unsigned char *defect;
    FILE *file = fopen(filename, "r");
    if (!file)
        return SI_ERROR_FILEOPEN;
    if (!(defect = calloc((size_t)width * height + 1, 1))) {
        fclose(file);
        return SI_ERROR_MEMORY;
    }
    while (fscanf(file, "%d %d", &x, &y) == 2) {
        if (Bin) {
            x /= 2;
            y /= 2;
        }
        if (x >= 0 && x < width && y >= 0 && y < height)
            defect[y * width + x] = 1;
    }
    if (!feof(file)) {
        fclose(file);
        free(defect);
        return SI_ERROR_FILEFORMAT;
    }
    fclose(file);
    for (y = 0; y < height; y++)
        for (x = 0; x < width; x++) {
            int sum = 0, n = 0;
            if (defect[y * width + x])
                for (int ny = y - 1; ny <= y + 1; ny++)
                    for (int nx = x - 1; nx <= x + 1; nx++)
                        if (nx >= 0 && nx < width && ny >= 0 && ny < height && !defect[ny * width + nx]) {
                            sum += GET(ImageIn, nx, ny);
                            n++;
                        }
            PUT(ImageRet, x, y, n ? (unsigned short)((sum + n / 2) / n) : GET(ImageIn, x, y));
        }
    free(defect);
    return SI_SUCCESS;
}

/* Algorithm 1, the only one: maps the pixel range min..max of scaleFrom bits logarithmically onto
 * 0..2^scaleTo - 1, in place. */
int SIHistogramStretchAndScale(image_t *img, unsigned char scaleFrom, unsigned char scaleTo,
                               unsigned char algorithm)
{
    int min = 0xffff, max = 0, mask, top;
    if (algorithm != 1 || scaleFrom > 16 || scaleTo > 16)
        return SI_ERROR_NOSUPPORT;
    mask = (1 << scaleFrom) - 1;
    top = (1 << scaleTo) - 1;
    for (int y = 0; y < img->ImageHeight; y++)
        for (int x = 0; x < img->ImageWidth; x++) {
            int pixel = GET(img, x, y) & mask;
            min = pixel < min ? pixel : min;
            max = pixel > max ? pixel : max;
        }
    for (int y = 0; y < img->ImageHeight; y++)
        for (int x = 0; x < img->ImageWidth; x++) {
            int pixel = GET(img, x, y) & mask;
            double scaled = max > min ? top * log1p(pixel - min) / log1p(max - min) : 0;
            PUT(img, x, y, (unsigned short)lround(scaled));
        }
    img->NumPixel = (double)img->ImageHeight * img->ImageWidth;
    return SI_SUCCESS;
}
