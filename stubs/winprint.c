/*
 * Stand-in for the Windows printer driver and spooler (winspool.drv), GDI (gdi32.dll) and the few
 * calls of user32.dll and kernel32.dll that PrinterBridge declares, so that the program runs under
 * Mono on Linux. It is not a driver: every printer name gets one model printer, described in
 * ../shared/printer-stand-in.md. Pages are drawn with libgdiplus and saved as PNG files.
 * PrinterBridge.exe.config maps the four DLL names to this library; on Windows it is not used.
 */
#include <dirent.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef int (*AbortProc)(void *dc, int error);
typedef int (*WindowProc)(void *window, void *parameter);

/* The libgdiplus calls used here; the library ships no headers. */
typedef struct { uint32_t version; void *callback; int noThread; int noCodecs; } StartupInput;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } Guid;
int GdiplusStartup(uintptr_t *token, const StartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipGraphicsClear(void *graphics, uint32_t color);
int GdipDrawImageRectRectI(void *graphics, void *image, int x, int y, int w, int h,
    int sx, int sy, int sw, int sh, int unit, void *attributes, void *callback, void *data);
int GdipSaveImageToFile(void *image, const wchar *file, const Guid *encoder, void *parameters);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);

enum { Rgb24 = 0x00021808, Rgb32 = 0x00022009, UnitPixel = 2, Dpi = 100, Margin = 20, DevModeSize = 220 };
enum { Orientation = 1, PaperSize = 2, PaperLength = 4, PaperWidth = 8, Scale = 0x10,
    Copies = 0x100, FormName = 0x10000, IcmMethod = 0x800000 };
static const Guid PngEncoder = { 0x557cf406, 0x1a04, 0x11d3, { 0x9a, 0x73, 0, 0, 0xf8, 0x1e, 0xf3, 0x2e } };

typedef struct
{
    int id;
    const char *name;
    int width, length; /* tenths of a millimetre, portrait */
} Paper;

static const Paper Papers[] = {
    { 1, "Letter", 2159, 2794 }, { 8, "A3", 2970, 4200 }, { 9, "A4", 2100, 2970 },
    { 11, "A5", 1480, 2100 }, { 257, "10 x 15", 1016, 1524 } };
enum { PaperCount = sizeof(Papers) / sizeof(Papers[0]) };

typedef struct { wchar name[256]; } Printer;

typedef struct Dc
{
    struct Dc *next;
    void *handle; /* the GDI+ graphics for a print context, the Dc itself for an information one */
    void *bitmap;
    int physicalWidth, physicalHeight;
    int job, page, icm, stretch;
    AbortProc abort;
} Dc;

typedef struct
{
    pid_t thread;
    int closed;
} Dialog;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t dialogChanged = PTHREAD_COND_INITIALIZER;
static Dc *contexts;
static Dialog *dialog;
static int deletedJobs[64], deletedCount;

static const char *OutputFolder(void)
{
    const char *folder = getenv("STUB_PRINTER_OUT");
    if (folder && *folder) { return folder; }
    folder = getenv("TMPDIR");
    return folder && *folder ? folder : "/tmp";
}

/* UTF-8 to UTF-16 for the characters of the Basic Multilingual Plane. */
static void Widen(const char *text, wchar *out, int size)
{
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    while (*s && n < size - 1)
    {
        if (*s < 0x80) { out[n++] = *s++; }
        else if (*s < 0xe0 && s[1]) { out[n++] = (wchar)((*s & 0x1f) << 6 | (s[1] & 0x3f)); s += 2; }
        else if (s[1] && s[2]) { out[n++] = (wchar)((*s & 0x0f) << 12 | (s[1] & 0x3f) << 6 | (s[2] & 0x3f)); s += 3; }
        else { break; }
    }
    out[n] = 0;
}

static uint16_t U16(const uint8_t *mode, int offset) { uint16_t v; memcpy(&v, mode + offset, 2); return v; }
static void W16(uint8_t *mode, int offset, uint16_t v) { memcpy(mode + offset, &v, 2); }
static uint32_t U32(const uint8_t *mode, int offset) { uint32_t v; memcpy(&v, mode + offset, 4); return v; }
static void W32(uint8_t *mode, int offset, uint32_t v) { memcpy(mode + offset, &v, 4); }

static const Paper *FindPaper(int id)
{
    for (int i = 0; i < PaperCount; i++)
    {
        if (Papers[i].id == id) { return &Papers[i]; }
    }
    return NULL;
}

static int Clamp(int value, int low, int high) { return value < low ? low : value > high ? high : value; }

/* What a driver does with settings it is handed: a known paper takes its size and form name,
   anything else is a custom sheet held to the range the device can feed. */
static void Normalize(uint8_t *mode)
{
    const Paper *paper = FindPaper(U16(mode, 78));
    memset(mode + 102, 0, 64);
    if (paper)
    {
        W16(mode, 82, (uint16_t)paper->width); W16(mode, 80, (uint16_t)paper->length);
        Widen(paper->name, (wchar *)(mode + 102), 32);
    }
    else
    {
        W16(mode, 78, 256);
        W16(mode, 82, (uint16_t)Clamp((int16_t)U16(mode, 82), 254, 6100));
        W16(mode, 80, (uint16_t)Clamp((int16_t)U16(mode, 80), 254, 32767));
    }
    if (U16(mode, 76) != 2) { W16(mode, 76, 1); }
    W32(mode, 72, Orientation | PaperSize | PaperLength | PaperWidth | Scale | Copies | FormName | IcmMethod);
}

static void DefaultMode(uint8_t *mode)
{
    memset(mode, 0, DevModeSize);
    W16(mode, 64, 0x401); W16(mode, 68, DevModeSize); W16(mode, 70, 0);
    W16(mode, 78, 9); W16(mode, 84, 100); W16(mode, 86, 1); W32(mode, 188, 1);
    Normalize(mode);
}

/* Takes from the input the fields its dmFields names, over the printer's current settings. */
static void Merge(uint8_t *mode, const uint8_t *input)
{
    uint32_t fields = U32(input, 72);
    static const int flags[] = { Orientation, PaperSize, PaperLength, PaperWidth, Scale, Copies };
    static const int offsets[] = { 76, 78, 80, 82, 84, 86 };
    for (int i = 0; i < 6; i++)
    {
        if (fields & flags[i]) { W16(mode, offsets[i], U16(input, offsets[i])); }
    }
    if (fields & IcmMethod) { W32(mode, 188, U32(input, 188)); }
}

/* Shows the settings dialog to the calling thread until a WM_CLOSE cancels it, or until the given
   time, when it is confirmed. Answers whether it was cancelled. */
static int ShowDialog(pid_t thread, uint32_t seconds)
{
    Dialog own = { thread, 0 };
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += seconds;
    pthread_mutex_lock(&lock);
    dialog = &own;
    while (!own.closed && pthread_cond_timedwait(&dialogChanged, &lock, &until) == 0) { }
    dialog = NULL;
    pthread_mutex_unlock(&lock);
    return own.closed;
}

int OpenPrinter(const wchar *name, void **printer, void *defaults)
{
    Printer *p = calloc(1, sizeof(Printer));
    (void)defaults;
    if (!p || !name) { free(p); return 0; }
    for (int i = 0; i < 255 && name[i]; i++) { p->name[i] = name[i]; }
    *printer = p;
    return 1;
}

int ClosePrinter(void *printer)
{
    free(printer);
    return printer != NULL;
}

int DocumentProperties(void *parent, void *printer, const wchar *name, uint8_t *output,
    const uint8_t *input, uint32_t command)
{
    uint8_t mode[DevModeSize];
    (void)parent; (void)name;
    if (!printer) { return -1; }
    if (command == 0) { return DevModeSize; }
    DefaultMode(mode);
    if (command & 8)
    {
        if (!input || U16(input, 68) != DevModeSize || U16(input, 70) != 0) { return -1; }
        Merge(mode, input);
        Normalize(mode);
    }
    if (command & 4)
    {
        const char *wait = getenv("STUB_PRINTER_DIALOG_SECONDS");
        if (ShowDialog((pid_t)syscall(SYS_gettid), wait && *wait ? (uint32_t)atoi(wait) : 5)) { return 2; }
    }
    if (command & 2)
    {
        if (!output) { return -1; }
        memcpy(output, mode, DevModeSize);
    }
    return 1;
}

int DeviceCapabilities(const wchar *name, const wchar *port, short capability, uint8_t *output,
    const uint8_t *mode)
{
    (void)name; (void)port; (void)mode;
    if (capability != 2 && capability != 3 && capability != 16) { return -1; }
    for (int i = 0; output && i < PaperCount; i++)
    {
        if (capability == 2) { W16(output, i * 2, (uint16_t)Papers[i].id); }
        else if (capability == 3)
        {
            W32(output, i * 8, (uint32_t)Papers[i].width); W32(output, i * 8 + 4, (uint32_t)Papers[i].length);
        }
        else
        {
            memset(output + i * 128, 0, 128);
            Widen(Papers[i].name, (wchar *)(output + i * 128), 64);
        }
    }
    return PaperCount;
}

/* PRINTER_INFO_2: thirteen pointers and eight 32-bit numbers, its strings after it. */
int GetPrinter(void *printer, int level, uint8_t *data, int size, int *needed)
{
    enum { Pointers = 13 * sizeof(void *), Fixed = Pointers + 8 * 4, Text = 1024 };
    Printer *p = printer;
    if (!p || level != 2) { return 0; }
    *needed = Fixed + 3 * Text * (int)sizeof(wchar);
    if (!data || size < *needed) { return 0; }
    memset(data, 0, (size_t)*needed);
    wchar *strings = (wchar *)(data + Fixed);
    memcpy(strings, p->name, sizeof(p->name));
    Widen(OutputFolder(), strings + Text, Text);
    Widen("PrinterBridge stand-in", strings + 2 * Text, Text);
    void **fields = (void **)data;
    fields[1] = strings; fields[3] = strings + Text; fields[4] = strings + 2 * Text;
    return 1;
}

static Dc *Find(void *handle)
{
    Dc *dc = contexts;
    while (dc && dc->handle != handle) { dc = dc->next; }
    return dc;
}

/* The selected sheet at 100 dpi; a print context also gets a page of its printable area. */
static int Geometry(Dc *dc, const uint8_t *input, int printing)
{
    uint8_t mode[DevModeSize];
    DefaultMode(mode);
    if (input) { Merge(mode, input); Normalize(mode); }
    int width = (int)(U16(mode, 82) * Dpi / 254.0 + 0.5), height = (int)(U16(mode, 80) * Dpi / 254.0 + 0.5);
    int landscape = U16(mode, 76) == 2;
    dc->physicalWidth = landscape ? height : width;
    dc->physicalHeight = landscape ? width : height;
    if (!printing) { dc->handle = dc; return 1; }
    void *bitmap = NULL, *graphics = NULL;
    if (GdipCreateBitmapFromScan0(dc->physicalWidth - 2 * Margin, dc->physicalHeight - 2 * Margin, 0, Rgb24,
        NULL, &bitmap) != 0 || GdipGetImageGraphicsContext(bitmap, &graphics) != 0)
    {
        if (bitmap) { GdipDisposeImage(bitmap); }
        return 0;
    }
    if (dc->handle) { GdipDeleteGraphics(dc->handle); GdipDisposeImage(dc->bitmap); }
    dc->handle = graphics; dc->bitmap = bitmap;
    return 1;
}

static void *Create(const uint8_t *mode, int printing)
{
    static uintptr_t token;
    Dc *dc = calloc(1, sizeof(Dc));
    if (!dc) { return NULL; }
    dc->icm = 1; dc->stretch = 1;
    pthread_mutex_lock(&lock);
    if (printing && !token)
    {
        StartupInput startup = { 1, NULL, 0, 0 };
        GdiplusStartup(&token, &startup, NULL);
    }
    if (!Geometry(dc, mode, printing)) { pthread_mutex_unlock(&lock); free(dc); return NULL; }
    dc->next = contexts; contexts = dc;
    pthread_mutex_unlock(&lock);
    return dc->handle;
}

void *CreateDC(const wchar *driver, const wchar *device, const wchar *output, const uint8_t *mode)
{
    (void)driver; (void)device; (void)output;
    return Create(mode, 1);
}

void *CreateIC(const wchar *driver, const wchar *device, const wchar *output, const uint8_t *mode)
{
    (void)driver; (void)device; (void)output;
    return Create(mode, 0);
}

int GetDeviceCaps(void *handle, int index)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    int value = 0;
    if (dc)
    {
        switch (index)
        {
            case 8: value = dc->physicalWidth - 2 * Margin; break;
            case 10: value = dc->physicalHeight - 2 * Margin; break;
            case 88: case 90: value = Dpi; break;
            case 110: value = dc->physicalWidth; break;
            case 111: value = dc->physicalHeight; break;
            case 112: case 113: value = Margin; break;
        }
    }
    pthread_mutex_unlock(&lock);
    return value;
}

static int Deleted(int job)
{
    for (int i = 0; i < deletedCount; i++)
    {
        if (deletedJobs[i] == job) { return 1; }
    }
    return 0;
}

/* The file of one printed page: <job>-<page>.png in the output folder. */
static void PagePath(char *path, size_t size, int job, int page)
{
    snprintf(path, size, "%s/%d-%d.png", OutputFolder(), job, page);
}

/* Removes the pages of a job and remembers it, so that its next EndPage or EndDoc fails. */
static void DeleteJob(int job)
{
    char path[4096];
    for (int page = 1; ; page++)
    {
        PagePath(path, sizeof(path), job, page);
        if (unlink(path) != 0) { break; }
    }
    if (!Deleted(job) && deletedCount < 64) { deletedJobs[deletedCount++] = job; }
}

int DeleteDC(void *handle)
{
    pthread_mutex_lock(&lock);
    Dc **link = &contexts;
    while (*link && (*link)->handle != handle) { link = &(*link)->next; }
    Dc *dc = *link;
    if (dc)
    {
        *link = dc->next;
        if (dc->bitmap) { GdipDeleteGraphics(dc->handle); GdipDisposeImage(dc->bitmap); }
        free(dc);
    }
    pthread_mutex_unlock(&lock);
    return dc != NULL;
}

int SetAbortProc(void *handle, AbortProc callback)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    if (dc) { dc->abort = callback; }
    pthread_mutex_unlock(&lock);
    return dc ? 1 : -1;
}

/* A job id above every job whose pages are in the output folder. */
int StartDoc(void *handle, void *info)
{
    (void)info;
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    int job = 0;
    DIR *folder = dc && dc->bitmap ? opendir(OutputFolder()) : NULL;
    if (folder)
    {
        struct dirent *entry;
        while ((entry = readdir(folder)) != NULL)
        {
            int id, page;
            if (sscanf(entry->d_name, "%d-%d.png", &id, &page) == 2 && id > job) { job = id; }
        }
        closedir(folder);
        dc->job = job + 1; dc->page = 0;
    }
    pthread_mutex_unlock(&lock);
    return folder ? job + 1 : -1;
}

int StartPage(void *handle)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    int ok = dc && dc->job > 0 && !Deleted(dc->job) && GdipGraphicsClear(dc->handle, 0xffffffff) == 0;
    pthread_mutex_unlock(&lock);
    return ok ? 1 : -1;
}

int EndPage(void *handle)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    AbortProc abort = dc ? dc->abort : NULL;
    pthread_mutex_unlock(&lock);
    /* The procedure is the program's own code: it runs without the lock. */
    int go = !abort || abort(handle, 0);
    pthread_mutex_lock(&lock);
    int ok = 0;
    if (dc && dc->job > 0 && !Deleted(dc->job))
    {
        if (!go) { DeleteJob(dc->job); }
        else
        {
            char path[4096];
            wchar file[4096];
            PagePath(path, sizeof(path), dc->job, ++dc->page);
            Widen(path, file, 4096);
            ok = GdipSaveImageToFile(dc->bitmap, file, &PngEncoder, NULL) == 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok ? 1 : -1;
}

int EndDoc(void *handle)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    int ok = dc && dc->job > 0 && !Deleted(dc->job);
    if (dc) { dc->job = 0; }
    pthread_mutex_unlock(&lock);
    return ok ? 1 : -1;
}

int AbortDoc(void *handle)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    int ok = dc && dc->job > 0;
    if (ok) { DeleteJob(dc->job); dc->job = 0; }
    pthread_mutex_unlock(&lock);
    return ok ? 1 : -1;
}

/* Command 5 (JOB_CONTROL_DELETE) only. */
int SetJob(void *printer, int job, int level, void *info, int command)
{
    (void)level; (void)info;
    if (!printer || command != 5 || job <= 0) { return 0; }
    pthread_mutex_lock(&lock);
    DeleteJob(job);
    pthread_mutex_unlock(&lock);
    return 1;
}

void *ResetDC(void *handle, const uint8_t *mode)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    void *result = dc && dc->bitmap && Geometry(dc, mode, 1) ? dc->handle : NULL;
    pthread_mutex_unlock(&lock);
    return result;
}

/* Sets one of the modes kept per context and answers the one before. */
static int Exchange(void *handle, size_t field, int mode)
{
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    int previous = 0;
    if (dc) { int *value = (int *)((char *)dc + field); previous = *value; *value = mode; }
    pthread_mutex_unlock(&lock);
    return previous;
}

int SetICMMode(void *handle, int mode)
{
    return Exchange(handle, offsetof(Dc, icm), mode);
}

int SetStretchBltMode(void *handle, int mode)
{
    return Exchange(handle, offsetof(Dc, stretch), mode);
}

int SetBrushOrgEx(void *handle, int x, int y, void *previous)
{
    (void)handle; (void)x; (void)y; (void)previous;
    return 1;
}

/* A BITMAPINFOHEADER: size, width, height, planes and bit count first. The 24-bit rows are widened
   to 32 bits, the format that libgdiplus draws from a caller's buffer. */
int StretchDIBits(void *handle, int x, int y, int w, int h, int sx, int sy, int sw, int sh,
    const uint8_t *bits, const uint8_t *info, uint32_t usage, uint32_t operation)
{
    int width = (int)U32(info, 4), height = -(int)U32(info, 8), stride = (width * 3 + 3) & ~3;
    void *source = NULL;
    (void)usage; (void)operation;
    if (U16(info, 14) != 24 || width <= 0 || height <= 0) { return 0; }
    uint8_t *pixels = malloc((size_t)width * height * 4);
    if (!pixels) { return 0; }
    for (int row = 0; row < height; row++)
    {
        for (int column = 0; column < width; column++)
        {
            memcpy(pixels + ((size_t)row * width + column) * 4, bits + (size_t)row * stride + column * 3, 3);
            pixels[((size_t)row * width + column) * 4 + 3] = 0xff;
        }
    }
    pthread_mutex_lock(&lock);
    Dc *dc = Find(handle);
    int ok = dc && dc->bitmap
        && GdipCreateBitmapFromScan0(width, height, width * 4, Rgb32, pixels, &source) == 0
        && GdipDrawImageRectRectI(dc->handle, source, x, y, w, h, sx, sy, sw, sh, UnitPixel, NULL, NULL, NULL) == 0;
    if (source) { GdipDisposeImage(source); }
    pthread_mutex_unlock(&lock);
    free(pixels);
    return ok ? sh : 0;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* The settings dialog is the only window: it belongs to the thread that opened it. */
int EnumThreadWindows(uint32_t thread, WindowProc callback, void *parameter)
{
    pthread_mutex_lock(&lock);
    Dialog *window = dialog && (uint32_t)dialog->thread == thread ? dialog : NULL;
    pthread_mutex_unlock(&lock);
    if (window) { callback(window, parameter); }
    return 1;
}

/* WM_CLOSE (0x0010) closes the dialog as Cancel. */
int PostMessage(void *window, uint32_t message, void *wparam, void *lparam)
{
    (void)wparam; (void)lparam;
    pthread_mutex_lock(&lock);
    int ok = window != NULL && window == dialog;
    if (ok && message == 0x0010) { dialog->closed = 1; pthread_cond_broadcast(&dialogChanged); }
    pthread_mutex_unlock(&lock);
    return ok;
}
