/*
 * Reads one JSON request from standard input, runs one printer operation through the Windows
 * spooler and GDI, and writes one JSON object to standard output. Main deserializes a Request and
 * passes it to Execute. Execute opens the printer, fills a native DEVMODE buffer with the driver's
 * settings, optionally overlays a saved base64 state, and dispatches on the action: self test,
 * colour check, driver dialog, custom or listed paper size, information, or printing. The info,
 * configure, size and paper actions end in Info, which reads the paper list and device geometry
 * back from the driver and returns the DEVMODE bytes as base64 for use as state in a later
 * request. Print sends each page image as one page of a GDI job, watches a cancel file, and
 * reports failures as an error message with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;


/// <summary>
/// Deserialized form of the JSON request; the serializer maps JSON keys onto these public fields by
/// name. The action field selects the operation in Execute, state and pageModes carry base64
/// DEVMODE bytes taken from earlier Info results, and all sizes are in millimetres.
/// </summary>
public sealed class Request {
  public string action;
  public string printer;
  /// <summary>
  /// Base64 copy of the driver settings as returned under "state" by Info; Execute restores it into
  /// a fresh DEVMODE before the action, and it must not be longer than the driver's current
  /// settings size.
  /// </summary>
  public string state;
  /// <summary>
  /// A key produced by Papers in the form "id:index", used by the paper action to pick one entry.
  /// </summary>
  public string paperKey;
  /// <summary>
  /// Owner window handle as decimal text for the configure dialog; text that does not parse leaves
  /// the handle at zero.
  /// </summary>
  public string parent;
  public string name;
  /// <summary>
  /// Path whose existence requests cancellation; Cancelled checks it before and during printing.
  /// </summary>
  public string cancelFile;
  /// <summary>
  /// Image file paths, one per printed page, with 1 to 5000 entries; consecutive equal paths reuse
  /// the image already decoded.
  /// </summary>
  public string[] pages;
  /// <summary>
  /// For the size action this is the target size; for print, values above zero in both dimensions
  /// turn on the checks that the driver still reports this size within 0.1 mm.
  /// </summary>
  public double expectedWidth;
  public double expectedHeight;
  /// <summary>
  /// Makes configure post WM_CLOSE to the windows of its thread after three seconds, so the dialog
  /// closes without a user.
  /// </summary>
  public bool testAutoCancel;
  /// <summary>
  /// When set, the driver is told that colour is already prepared, and pages go out as raw RGB rows
  /// through StretchDIBits rather than through GDI+.
  /// </summary>
  public bool appManagedColor;
  /// <summary>
  /// Optional per-page driver states; pageModeIndices must have one entry per page, naming the
  /// pageModes entry that prints that page.
  /// </summary>
  public PageMode[] pageModes;
  public int[] pageModeIndices;
}

/// <summary>
/// One driver state to print with and the sheet size in millimetres it must yield; Print checks it
/// within 0.1 mm against Info.
/// </summary>
public sealed class PageMode {
  public string state;
  public double width;
  public double height;
}

/// <summary>
/// One paper entry reported by the driver. Width and height are millimetres converted from tenths,
/// id is the driver's paper number, and key is "id:index" so that entries sharing a number stay
/// distinct.
/// </summary>
public sealed class Paper {
  public string key;
  public string name;
  public int id;
  public double width;
  public double height;
}

/// <summary>
/// Edits a native Unicode DEVMODE in place at fixed byte offsets and hands it back to the driver
/// through DocumentProperties. The offsets used are 68 size, 70 driver extra, 72 fields mask, 76
/// orientation, 78 paper number, 80 length, 82 width, 84 scale, 86 copies, 102 form name and 188
/// ICM method. The 220-byte minimum checked in several places is the size of the public DEVMODE
/// part that ends after these fields.
/// </summary>
public static class PrinterBridge
{
    const int OutBuffer = 2;
    const int Prompt = 4;
    const int InBuffer = 8;
    /// <summary>
    /// Signature of the GDI abort procedure; returning false tells GDI to stop spooling the job.
    /// </summary>
    delegate bool AbortCallback(IntPtr dc, int error);

    /// <summary>
    /// Mirrors BITMAPINFOHEADER, which is 40 bytes as the self test checks; a negative height marks
    /// a top-down DIB, and compression left at zero means uncompressed RGB.
    /// </summary>
    struct BitmapInfo
    {
        public uint size; public int width; public int height;
        public ushort planes; public ushort bitCount;
        public uint compression; public uint sizeImage;
        public int xResolution; public int yResolution;
        public uint used; public uint important;
    }
    /// <summary>
    /// Pixel rows copied out of a bitmap, together with the header StretchDIBits needs in order to
    /// read them.
    /// </summary>
    sealed class Raster
    {
        public byte[] bits;
        public BitmapInfo info;
    }

    [DllImport("gdi32.dll")]
    static extern int SetAbortProc(IntPtr dc, AbortCallback callback);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetJob(IntPtr printer, int jobId, int level, IntPtr info, int command);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    delegate bool WindowCallback(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    static extern bool EnumThreadWindows(uint thread, WindowCallback callback, IntPtr parameter);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int DocumentProperties(IntPtr parent, IntPtr printer, string name, IntPtr output, IntPtr input, int mode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int DeviceCapabilities(string name, string port, short capability, IntPtr output, IntPtr mode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetPrinter(IntPtr printer, int level, IntPtr data, int size, out int needed);

    /// <summary>
    /// Mirrors PRINTER_INFO_2. Only port is read, but every preceding field must be declared so the
    /// port pointer is read at the right offset; the self test checks the size is 136 bytes on
    /// 64-bit and 84 bytes on 32-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PrinterInfo2
    {
        public IntPtr server, name, share, port, driver, comment, location, mode, separator, processor, datatype, parameters, security;
        public uint attributes, priority, defaultPriority, startTime, untilTime, status, jobs, average;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateDC(string driver, string device, string output, IntPtr mode);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateIC(string driver, string device, string output, IntPtr mode);

    [DllImport("gdi32.dll")]
    static extern int GetDeviceCaps(IntPtr dc, int index);

    [DllImport("gdi32.dll")]
    static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// Mirrors DOCINFOW; the strings are marshalled as Unicode pointers, and size must hold the
    /// struct's marshalled size before StartDoc is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DocInfo
    {
        public int size;
        public string name, output, datatype;
        public int type;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int StartDoc(IntPtr dc, ref DocInfo info);

    [DllImport("gdi32.dll", SetLastError = true)]
    static extern int StartPage(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    static extern int EndPage(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    static extern int EndDoc(IntPtr dc);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr ResetDC(IntPtr dc, IntPtr mode);

    [DllImport("gdi32.dll")]
    static extern int AbortDoc(IntPtr dc);

    [DllImport("gdi32.dll")]
    static extern int SetICMMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll")]
    static extern int SetStretchBltMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll")]
    static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);

    [DllImport("gdi32.dll")]
    static extern int StretchDIBits(IntPtr dc, int x, int y, int w, int h,
        int sx, int sy, int sw, int sh, byte[] bits, ref BitmapInfo info,
        uint usage, uint operation);

    /// <summary>
    /// Another process requests cancellation by creating the cancel file; without a path set, the
    /// job can never be cancelled.
    /// </summary>
    static bool Cancelled(Request request)
    {
        return !string.IsNullOrEmpty(request.cancelFile) && File.Exists(request.cancelFile);
    }

    /// <summary>
    /// The 4 MiB limit bounds the serialized text; Main also compares the raw input length against
    /// it.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

    /// <summary>
    /// DEVMODE fields are unsigned 16-bit words, so they are read unsigned to keep values such as
    /// the size field from turning negative.
    /// </summary>
    static ushort U16(IntPtr p, int offset) { return (ushort)Marshal.ReadInt16(p, offset); }
    /// <summary>
    /// Rounds millimetres to two decimals for reporting, so a computed 101.6000001 is reported as
    /// 101.6.
    /// </summary>
    static double Round(double n) { return Math.Round(n, 2); }
    /// <summary>
    /// Does nothing unless appManagedColor is set. It requires the public part, sized by the field
    /// at 68, to reach the ICM method at 188, writes 1 there so that no system ICM is applied, and
    /// marks the field as set in the mask. The driver must then accept the merged buffer.
    /// </summary>
    static void ManagedMode(Request request, IntPtr printer, IntPtr mode)
    {
        if (!request.appManagedColor) { return; }
        Check(U16(mode, 68) >= 220, "Драйвер не поддерживает управление цветом приложения.");
        Marshal.WriteInt32(mode, 188, 1);
        Marshal.WriteInt32(mode, 72, Marshal.ReadInt32(mode, 72) | 0x800000);
        // InBuffer and OutBuffer mean input is taken from the buffer and output written back to it.
        // Anything other than 1 is treated as a rejection.
        Check(DocumentProperties(IntPtr.Zero, printer, request.printer, mode, mode, OutBuffer | InBuffer) == 1,
            "Драйвер не принял управление цветом приложения.");
    }
    /// <summary>
    /// Converts any bitmap to packed 24-bit BGR rows in top-down order. Locking with Format24bppRgb
    /// makes GDI+ convert the pixel format, and rows are copied one at a time because Stride is
    /// negative for bottom-up bitmaps. The padded stride is kept, so each row stays 4-byte aligned
    /// as DIB rows require; in a 2-pixel-wide image each row has 6 pixel bytes padded to 8, so the
    /// second row starts at byte 8.
    /// </summary>
    static Raster BitmapRaster(Bitmap bitmap)
    {
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            int stride = Math.Abs(data.Stride);
            // Checked arithmetic throws on overflow instead of allocating a buffer that is too
            // short.
            byte[] bits = new byte[checked(stride * bitmap.Height)];
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), bits, y * stride, stride);
            }
            // Height is negated so StretchDIBits treats the first stored row as the top; the
            // remaining header fields stay zero, which means uncompressed RGB with no palette.
            return new Raster {
                bits = bits,
                info = new BitmapInfo {
                    size = (uint)Marshal.SizeOf(typeof(BitmapInfo)),
                    width = bitmap.Width, height = -bitmap.Height, planes = 1,
                    bitCount = 24, sizeImage = (uint)bits.Length
                }
            };
        }
        finally { bitmap.UnlockBits(data); }
    }
    /// <summary>
    /// Each failure path goes through here: the message becomes the JSON error in Main, unless
    /// Print's catch turns the failure into a cancelled result.
    /// </summary>
    static void Check(bool ok, string message)
    {
        if (!ok) { throw new InvalidOperationException(message); }
    }
    /// <summary>
    /// The form name is a fixed 32-character field starting at offset 102; the text ends at the
    /// first NUL, and the rest is padding.
    /// </summary>
    static string FormName(IntPtr p)
    {
        string raw = Marshal.PtrToStringUni(IntPtr.Add(p, 102), 32);
        return raw.Split('\0')[0];
    }
    /// <summary>
    /// The first GetPrinter call only reports the needed size, and the second fills a buffer of
    /// that size. The string pointers inside PRINTER_INFO_2 point into the same block, so the port
    /// is copied out before the block is freed.
    /// </summary>
    static string Port(IntPtr printer)
    {
        int needed;
        GetPrinter(printer, 2, IntPtr.Zero, 0, out needed);
        Check(needed > 0 && needed < 1024 * 1024, "Не удалось прочитать порт принтера.");
        IntPtr data = Marshal.AllocHGlobal(needed);
        try
        {
            Check(GetPrinter(printer, 2, data, needed, out needed), "Не удалось прочитать параметры принтера.");
            PrinterInfo2 info = (PrinterInfo2)Marshal.PtrToStructure(data, typeof(PrinterInfo2));
            return Marshal.PtrToStringUni(info.port);
        }
        finally { Marshal.FreeHGlobal(data); }
    }
    /// <summary>
    /// Lists papers through three DeviceCapabilities queries on the same mode: paper numbers at 2
    /// bytes each, sizes as pairs of tenths of millimetres at 8 bytes each, and names at 64
    /// characters or 128 bytes each. The first call only counts entries, and the 2048 cap keeps the
    /// buffers bounded. Entries with a side of zero, a negative side or a side over 5000 mm are
    /// skipped, so the index inside a key is the driver's position, not the list position.
    /// </summary>
    static List<Paper> Papers(string name, string port, IntPtr mode)
    {
        int count = DeviceCapabilities(name, port, 2, IntPtr.Zero, mode);
        Check(count > 0 && count <= 2048, "Драйвер не вернул список форматов бумаги.");
        IntPtr ids = Marshal.AllocHGlobal(count * 2), sizes = Marshal.AllocHGlobal(count * 8);
        IntPtr names = Marshal.AllocHGlobal(count * 128);
        try
        {
            // A filling call may report fewer entries than the count did; keeping the minimum
            // confines the loop to data that all three calls wrote, and a -1 failure drops count
            // to -1, which the next check rejects.
            count = Math.Min(count, DeviceCapabilities(name, port, 2, ids, mode));
            count = Math.Min(count, DeviceCapabilities(name, port, 3, sizes, mode));
            count = Math.Min(count, DeviceCapabilities(name, port, 16, names, mode));
            Check(count > 0, "Драйвер не вернул размеры бумаги.");
            List<Paper> papers = new List<Paper>();
            for (int i = 0; i < count; i++)
            {
                int id = U16(ids, i * 2);
                // A size pair of 2100 and 2970 gives a 210 × 297 mm entry.
                double w = Marshal.ReadInt32(sizes, i * 8) / 10.0;
                double h = Marshal.ReadInt32(sizes, i * 8 + 4) / 10.0;
                if (w <= 0 || h <= 0 || w > 5000 || h > 5000) { continue; }
                papers.Add(new Paper { id = id, key = id + ":" + i,
                    name = Marshal.PtrToStringUni(IntPtr.Add(names, i * 128), 64).Split('\0')[0], width = w, height = h });
            }
            Check(papers.Count > 0, "В драйвере нет поддерживаемого формата бумаги.");
            return papers;
        }
        finally { Marshal.FreeHGlobal(ids); Marshal.FreeHGlobal(sizes); Marshal.FreeHGlobal(names); }
    }
    /// <summary>
    /// Describes the current DEVMODE: paper list, selected paper, sheet size in the chosen
    /// orientation, resolution, unprintable margins and the raw settings. The paper is matched by
    /// number and form name first, then by number alone. A custom width and length override the
    /// list size when both mask bits are set. An information context built from the same mode
    /// supplies resolution and geometry, and its physical page gives the size when neither source
    /// does.
    /// </summary>
    static Dictionary<string, object> Info(string name, string port, IntPtr mode)
    {
        List<Paper> papers = Papers(name, port, mode);
        int id = U16(mode, 78);
        int fields = Marshal.ReadInt32(mode, 72);
        string form = FormName(mode);
        Paper paper = papers.Find(p => p.id == id && p.name.Equals(form, StringComparison.OrdinalIgnoreCase))
            ?? papers.Find(p => p.id == id);
        double width = paper == null ? 0 : paper.width;
        double height = paper == null ? 0 : paper.height;
        // Mask value 12 means both the length bit (4) and the width bit (8) are set; offset 82
        // holds the width and 80 the length, in tenths of a millimetre.
        if ((fields & 12) == 12 && U16(mode, 82) > 0 && U16(mode, 80) > 0)
        {
            width = U16(mode, 82) / 10.0; height = U16(mode, 80) / 10.0;
        }
        // Orientation value 2 is landscape, and width and height are swapped to describe the sheet
        // as it prints, so A4 210 × 297 becomes 297 × 210.
        bool landscape = U16(mode, 76) == 2;
        if (landscape) { double t = width; width = height; height = t; }
        IntPtr dc = CreateIC("WINSPOOL", name, null, mode);
        Check(dc != IntPtr.Zero, "Не удалось получить геометрию выбранного принтера.");
        int dpiX, dpiY, physicalWidth, physicalHeight, offsetX, offsetY, printableWidth, printableHeight;
        try
        {
            // Indices 88 and 90 give dots per inch, 110 and 111 the physical page in device
            // pixels, 112 and 113 the offset of the printable area, and 8 and 10 the printable
            // area.
            dpiX = GetDeviceCaps(dc, 88); dpiY = GetDeviceCaps(dc, 90);
            physicalWidth = GetDeviceCaps(dc, 110); physicalHeight = GetDeviceCaps(dc, 111);
            offsetX = GetDeviceCaps(dc, 112); offsetY = GetDeviceCaps(dc, 113);
            printableWidth = GetDeviceCaps(dc, 8); printableHeight = GetDeviceCaps(dc, 10);
        }
        finally { DeleteDC(dc); }
        Check(dpiX > 0 && dpiY > 0, "Драйвер не вернул разрешение печати.");
        if (width <= 0 || height <= 0)
        {
            // At 600 dpi, a physical width of 4961 pixels gives 210.01 mm.
            width = Round(physicalWidth * 25.4 / dpiX);
            height = Round(physicalHeight * 25.4 / dpiY);
        }
        Check(width > 0 && height > 0 && width <= 5000 && height <= 5000,
            "Не удалось определить выбранный размер бумаги.");
        // The public size plus the driver's private extra bytes is the whole span a later request
        // must send back as state.
        int size = U16(mode, 68) + U16(mode, 70);
        byte[] state = new byte[size];
        Marshal.Copy(mode, state, 0, size);
        // Margins convert pixels to millimetres, and Max clamps negative results to zero. With 600
        // dpi, a physical width of 4961, a printable width of 4800 and an offset of 80, the left
        // margin is 3.39 mm and the right margin is 81 px, or 3.43 mm.
        return new Dictionary<string, object> {
            { "name", name }, { "papers", papers },
            { "paperKey", paper == null ? "" : paper.key }, { "paperName", paper == null ? form : paper.name },
            { "width", Round(width) }, { "height", Round(height) }, { "landscape", landscape },
            { "dpiX", dpiX }, { "dpiY", dpiY },
            { "margins", new Dictionary<string, object> {
                { "left", Round(Math.Max(0, offsetX * 25.4 / dpiX)) },
                { "top", Round(Math.Max(0, offsetY * 25.4 / dpiY)) },
                { "right", Round(Math.Max(0, (physicalWidth - printableWidth - offsetX) * 25.4 / dpiX)) },
                { "bottom", Round(Math.Max(0, (physicalHeight - printableHeight - offsetY) * 25.4 / dpiY)) } } },
            { "state", Convert.ToBase64String(state) }
        };
    }

    /// <summary>
    /// Accepts a side that lies within one device pixel or 0.254 mm of the expected length,
    /// whichever is larger, plus a tiny allowance for floating-point error; zero dpi always fails.
    /// At 600 dpi the tolerance is 0.254 mm, so 913.892 passes against 914 and 913.7 fails, as the
    /// self test checks.
    /// </summary>
    static bool PaperDimensionMatches(double actual, double expected, int dpi)
    {
        return dpi > 0 && Math.Abs(actual - expected) <= Math.Max(0.254, 25.4 / dpi) + 0.000001;
    }

    /// <summary>
    /// Recognises a borderless side. The printable length must equal the physical length to within
    /// one pixel with an offset of 0 or 1, and both lengths must fall within the given range of the
    /// expected millimetres, ±5 mm by default. At 600 dpi, 2400 px is exactly 101.6 mm and passes,
    /// while 4961 px is about 210 mm and fails.
    /// </summary>
    static bool BorderlessDimensionMatches(int physical, int printable, int offset, double expected,
        int dpi, double minDifference = -5.0, double maxDifference = 5.0)
    {
        if (dpi <= 0 || offset < 0 || offset > 1 || Math.Abs(physical - printable - offset) > 1) { return false; }
        double physicalMillimetres = physical * 25.4 / dpi;
        double printableMillimetres = printable * 25.4 / dpi;
        double physicalDifference = physicalMillimetres - expected;
        double printableDifference = printableMillimetres - expected;
        return physicalDifference >= minDifference && physicalDifference <= maxDifference
            && printableDifference >= minDifference && printableDifference <= maxDifference;
    }

    /// <summary>
    /// Both axes are tried first with ±5 mm. For a named driver paper, a second try lets the page
    /// be up to 6.35 mm larger but no more than one pixel or 0.254 mm smaller. At 720 dpi, 3032 ×
    /// 4400 px is 106.96 × 155.22 mm; against 101.6 × 152.4 the width is 5.36 mm over, so only the
    /// named-paper case accepts it.
    /// </summary>
    static bool BorderlessSizeMatches(int physicalWidth, int physicalHeight,
        int printableWidth, int printableHeight, int offsetX, int offsetY,
        double width, double height, int dpiX, int dpiY, bool namedPaper)
    {
        if (BorderlessDimensionMatches(physicalWidth, printableWidth, offsetX, width, dpiX)
            && BorderlessDimensionMatches(physicalHeight, printableHeight, offsetY, height, dpiY)) {
            return true;
        }
        return namedPaper && dpiX > 0 && dpiY > 0
            && BorderlessDimensionMatches(physicalWidth, printableWidth, offsetX, width, dpiX,
                -Math.Max(0.254, 25.4 / dpiX), 6.35)
            && BorderlessDimensionMatches(physicalHeight, printableHeight, offsetY, height, dpiY,
                -Math.Max(0.254, 25.4 / dpiY), 6.35);
    }

    /// <summary>
    /// Returns the entry Info selected only when its size, turned to the reported orientation,
    /// equals the requested size within 0.001 mm; null means the size is custom or differs from
    /// that entry.
    /// </summary>
    static Paper NamedPaper(Dictionary<string, object> info, double width, double height)
    {
        bool landscape = (bool)info["landscape"];
        return ((List<Paper>)info["papers"]).Find(p => p.key.Equals(info["paperKey"])
            && Math.Abs((landscape ? p.height : p.width) - width) < 0.001
            && Math.Abs((landscape ? p.width : p.height) - height) < 0.001);
    }

    /// <summary>
    /// Compares the DC's physical page with the expected size strictly first, then, only if
    /// allowBorderless is set, with the borderless rules; the printable area and offsets are
    /// queried only for that second test.
    /// </summary>
    static bool EffectiveSizeMatches(IntPtr dc, double width, double height,
        bool allowBorderless = false, bool namedPaper = false)
    {
        int dpiX = GetDeviceCaps(dc, 88), dpiY = GetDeviceCaps(dc, 90);
        Check(dpiX > 0 && dpiY > 0, "Драйвер не вернул разрешение печати.");
        int physicalWidth = GetDeviceCaps(dc, 110), physicalHeight = GetDeviceCaps(dc, 111);
        if (PaperDimensionMatches(physicalWidth * 25.4 / dpiX, width, dpiX)
            && PaperDimensionMatches(physicalHeight * 25.4 / dpiY, height, dpiY)) { return true; }
        return allowBorderless && BorderlessSizeMatches(physicalWidth,
            physicalHeight, GetDeviceCaps(dc, 8), GetDeviceCaps(dc, 10),
            GetDeviceCaps(dc, 112), GetDeviceCaps(dc, 113), width, height,
            dpiX, dpiY, namedPaper);
    }

    static string UnsupportedPaper(double width, double height)
    {
        return "Драйвер не поддерживает размер печатного листа " + width + " × " + height
            + " мм. Измените формат раскладки или выберите другой принтер.";
    }

    /// <summary>
    /// Opens an information context only to measure what the driver would produce with this mode.
    /// The one flag turns on both the borderless allowance and its wider named-paper tolerance, so
    /// custom sizes must match strictly.
    /// </summary>
    static void CheckEffectiveSize(string name, IntPtr mode, double width, double height,
        bool namedPaper = false)
    {
        IntPtr dc = CreateIC("WINSPOOL", name, null, mode);
        Check(dc != IntPtr.Zero, "Драйвер не принял размер печатного листа.");
        try { Check(EffectiveSizeMatches(dc, width, height, namedPaper, namedPaper), UnsupportedPaper(width, height)); }
        finally { DeleteDC(dc); }
    }

    /// <summary>
    /// Writes the orientation, the paper number (256, the custom-size number, when no entry
    /// matched), width and length in tenths, scale 100 %, and a blank form name, then lets the
    /// driver merge the result. DEVMODE width and length describe the paper before rotation, so a
    /// landscape request of 297 × 210 writes width 2100 and length 2970.
    /// </summary>
    static void ApplyPaperSize(string name, IntPtr printer, IntPtr mode,
        Paper paper, double width, double height, bool landscape)
    {
        Marshal.WriteInt16(mode, 76, (short)(landscape ? 2 : 1));
        Marshal.WriteInt16(mode, 78, (short)(paper == null ? 256 : paper.id));
        Marshal.WriteInt16(mode, 82, (short)Math.Round((landscape ? height : width) * 10));
        Marshal.WriteInt16(mode, 80, (short)Math.Round((landscape ? width : height) * 10));
        Marshal.WriteInt16(mode, 84, 100);
        // Blanks all 32 characters of the form name, matching the form-name bit cleared below, so
        // no name from earlier settings stays in the buffer.
        for (int offset = 102; offset < 102 + 64; offset += 2)
        {
            Marshal.WriteInt16(mode, offset, 0);
        }
        int fields = Marshal.ReadInt32(mode, 72);
        fields = (fields | 1 | 2 | 4 | 8 | 16) & ~0x10000; // orientation, paper, length, width and scale; no form name
        Marshal.WriteInt32(mode, 72, fields);
        Check(DocumentProperties(IntPtr.Zero, printer, name, mode, mode, OutBuffer | InBuffer) == 1,
            "Драйвер отклонил размер печатного листа.");
    }

    /// <summary>
    /// Handles the size action. Sizes must fit DEVMODE's signed tenths of a millimetre (3276.7 mm
    /// is 32767) and be whole tenths, so 101.65 is rejected. A list entry of the same size in
    /// portrait is preferred, then one matching when rotated, which selects landscape; otherwise a
    /// custom size is written. Info must then read back the exact size, and measurement allows
    /// borderless geometry only for a named paper.
    /// </summary>
    static void SetSize(Request request, IntPtr printer, IntPtr mode, string port)
    {
        double width = request.expectedWidth, height = request.expectedHeight;
        Check(width > 0 && height > 0 && width <= 3276.7 && height <= 3276.7
            && Math.Abs(width * 10 - Math.Round(width * 10)) < 0.001
            && Math.Abs(height * 10 - Math.Round(height * 10)) < 0.001,
            "Размер бумаги должен быть положительным, не более 3276,7 мм и с точностью до 0,1 мм.");
        List<Paper> papers = Papers(request.printer, port, mode);
        Paper exact = papers.Find(p => Math.Abs(p.width - width) < 0.001 && Math.Abs(p.height - height) < 0.001);
        bool landscape = false;
        if (exact == null)
        {
            exact = papers.Find(p => Math.Abs(p.height - width) < 0.001 && Math.Abs(p.width - height) < 0.001);
            landscape = exact != null;
        }
        ApplyPaperSize(request.printer, printer, mode, exact, width, height, landscape);
        Dictionary<string, object> result = Info(request.printer, port, mode);
        Check(Math.Abs(Convert.ToDouble(result["width"]) - width) < 0.001
            && Math.Abs(Convert.ToDouble(result["height"]) - height) < 0.001, UnsupportedPaper(width, height));
        CheckEffectiveSize(request.printer, mode, width, height, NamedPaper(result, width, height) != null);
    }

    /// <summary>
    /// Prints all pages as one spooler job. It re-checks that the restored settings still give the
    /// expected size, forces one copy at 100 % scale, and applies the colour mode. With pageModes,
    /// each entry becomes its own native DEVMODE and is checked the same way. The modes list owns
    /// those buffers, and the outer finally frees them only after the DC is gone.
    /// </summary>
    static object Print(Request request, IntPtr printer, IntPtr mode, string port)
    {
        Check(request.pages != null && request.pages.Length > 0 && request.pages.Length <= 5000,
            "Неверное число страниц печати.");
        Dictionary<string, object> selected = Info(request.printer, port, mode);
        if (request.expectedWidth > 0 && request.expectedHeight > 0)
        {
            Check(Math.Abs(Convert.ToDouble(selected["width"]) - request.expectedWidth) < 0.1
                && Math.Abs(Convert.ToDouble(selected["height"]) - request.expectedHeight) < 0.1,
                "Драйвер изменил размер бумаги. Выберите бумагу заново перед печатью.");
        }
        Marshal.WriteInt16(mode, 86, 1); // one copy
        Marshal.WriteInt16(mode, 84, 100);
        Marshal.WriteInt32(mode, 72, Marshal.ReadInt32(mode, 72) | 0x0000100 | 0x0000010); // copies and scale
        Check(DocumentProperties(IntPtr.Zero, printer, request.printer, mode, mode, OutBuffer | InBuffer) == 1,
            "Не удалось применить число копий в драйвере.");
        ManagedMode(request, printer, mode);
        if (request.expectedWidth > 0 && request.expectedHeight > 0)
        {
            // The size is read again because the driver has now merged copies, scale and colour,
            // which the first check did not cover.
            selected = Info(request.printer, port, mode);
            Check(Math.Abs(Convert.ToDouble(selected["width"]) - request.expectedWidth) < 0.1
                && Math.Abs(Convert.ToDouble(selected["height"]) - request.expectedHeight) < 0.1,
                "Драйвер изменил размер бумаги. Выберите бумагу заново перед печатью.");
            // The strict measurement applies only when per-page modes follow; without them, the
            // real DC is measured below, where borderless geometry is allowed.
            if (request.pageModes != null)
            {
                CheckEffectiveSize(request.printer, mode, request.expectedWidth, request.expectedHeight);
            }
        }
        List<IntPtr> modes = new List<IntPtr>();
        List<Dictionary<string, object>> modeInfo = new List<Dictionary<string, object>>();
        IntPtr dc = IntPtr.Zero;
        try
        {
            if (request.pageModes != null)
            {
                Check(request.pageModes.Length > 0 && request.pageModes.Length <= 5000
                    && request.pageModeIndices != null && request.pageModeIndices.Length == request.pages.Length,
                    "Неверные размеры отрезков рулона.");
                foreach (PageMode pageMode in request.pageModes)
                {
                    // Invalid base64 throws here and becomes the error message.
                    byte[] state = Convert.FromBase64String(pageMode.state);
                    Check(state.Length >= 220 && state.Length <= 1024 * 1024,
                        "Неверное состояние драйвера отрезка.");
                    IntPtr pm = Marshal.AllocHGlobal(state.Length); modes.Add(pm);
                    Marshal.Copy(state, 0, pm, state.Length);
                    // The public and private lengths stored inside the state must add up to
                    // exactly the decoded bytes, so the driver never reads past the allocation.
                    Check(U16(pm, 68) + U16(pm, 70) == state.Length,
                        "Неверная длина состояния драйвера.");
                    Marshal.WriteInt16(pm, 86, 1); // one copy
                    Marshal.WriteInt16(pm, 84, 100);
                    Marshal.WriteInt32(pm, 72, Marshal.ReadInt32(pm, 72) | 0x0000100 | 0x0000010);
                    Check(DocumentProperties(IntPtr.Zero, printer, request.printer, pm, pm, OutBuffer | InBuffer) == 1,
                        "Драйвер отклонил параметры отрезка.");
                    ManagedMode(request, printer, pm);
                    CheckEffectiveSize(request.printer, pm, pageMode.width, pageMode.height);
                    Dictionary<string, object> info = Info(request.printer, port, pm);
                    Check(Math.Abs(Convert.ToDouble(info["width"]) - pageMode.width) < 0.1
                        && Math.Abs(Convert.ToDouble(info["height"]) - pageMode.height) < 0.1,
                        "Драйвер изменил размер отрезка рулона.");
                    modeInfo.Add(info);
                }
                foreach (int index in request.pageModeIndices)
                { Check(index >= 0 && index < modes.Count, "Неверный индекс отрезка рулона."); }
                // The DC starts in the first page's mode; later pages switch through ResetDC only
                // where their index differs from the previous page's.
                mode = modes[request.pageModeIndices[0]];
                selected = modeInfo[request.pageModeIndices[0]];
            }
            dc = CreateDC("WINSPOOL", request.printer, null, mode);
            Check(dc != IntPtr.Zero, "Не удалось открыть контекст печати.");
            // For a single-mode job with an expected size, the real printing DC is measured. If it
            // fails even with the borderless allowance and the sheet is a named paper, the mode is
            // rewritten as an explicit size keeping that paper and orientation, and the DC is
            // recreated. This is kept only if the size still reads back within 0.1 mm and no
            // margin grew by more than 0.254 mm, and the final measurement decides either way.
            if (request.pageModes == null && request.expectedWidth > 0 && request.expectedHeight > 0)
            {
                double expectedWidth = request.expectedWidth, expectedHeight = request.expectedHeight;
                Paper exact = NamedPaper(selected, expectedWidth, expectedHeight);
                if (!EffectiveSizeMatches(dc, expectedWidth, expectedHeight, true, exact != null))
                {
                    if (exact != null)
                    {
                        // The DC is deleted and zeroed first so that the outer finally does not
                        // touch a dead handle if the rewrite fails.
                        DeleteDC(dc); dc = IntPtr.Zero;
                        ApplyPaperSize(request.printer, printer, mode, exact, expectedWidth, expectedHeight,
                            (bool)selected["landscape"]);
                        ManagedMode(request, printer, mode);
                        Dictionary<string, object> normalized = Info(request.printer, port, mode);
                        Check(Math.Abs(Convert.ToDouble(normalized["width"]) - expectedWidth) < 0.1
                            && Math.Abs(Convert.ToDouble(normalized["height"]) - expectedHeight) < 0.1,
                            UnsupportedPaper(expectedWidth, expectedHeight));
                        Dictionary<string, object> before = (Dictionary<string, object>)selected["margins"];
                        Dictionary<string, object> after = (Dictionary<string, object>)normalized["margins"];
                        // For example, a left margin of 3.39 mm that becomes 3.50 mm grows by 0.11
                        // mm and is accepted.
                        Check(before.All(edge => Convert.ToDouble(after[edge.Key])
                            - Convert.ToDouble(edge.Value) <= 0.254),
                            "Драйвер увеличил поля листа. Выберите этот формат бумаги заново в настройках принтера.");
                        selected = normalized;
                        dc = CreateDC("WINSPOOL", request.printer, null, mode);
                        Check(dc != IntPtr.Zero, "Не удалось открыть контекст печати.");
                    }
                    Check(EffectiveSizeMatches(dc, expectedWidth, expectedHeight, true,
                        NamedPaper(selected, expectedWidth, expectedHeight) != null),
                        UnsupportedPaper(expectedWidth, expectedHeight));
                }
            }
            // started is true between a successful StartDoc and EndDoc, so the finally aborts only
            // an unfinished job; completed counts the pages EndPage accepted.
            bool started = false;
            Image loadedBitmap = null;
            Raster loadedRaster = null;
            string loadedPath = null;
            int completed = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            Thread watcher = null;
            // Returns false once the cancel file appears. The same delegate is registered again
            // after each ResetDC and kept reachable until the finally, because native code holds
            // only a pointer to it.
            AbortCallback callback = (handle, error) => !Cancelled(request);
            try
            {
                // Returns before any job exists if cancellation was already requested.
                if (Cancelled(request)) { return new { cancelled = true, pages = completed }; }
                SetAbortProc(dc, callback);
                if (request.appManagedColor)
                {
                    Check(SetICMMode(dc, 4) != 0, "Windows не смог отключить повторное преобразование цвета.");
                }
                DocInfo doc = new DocInfo { size = Marshal.SizeOf(typeof(DocInfo)),
                    name = string.IsNullOrEmpty(request.name) ? "Prepress Studio" : request.name };
                int job = StartDoc(dc, ref doc);
                Check(job > 0, "Драйвер отменил создание задания печати.");
                started = true;
                // The watcher polls every 100 ms until done is set. On cancellation it opens its
                // own printer handle, sends job command 5, which deletes the spooled job, and
                // stops.
                if (!string.IsNullOrEmpty(request.cancelFile))
                {
                    watcher = new Thread(() => {
                        while (!done.WaitOne(100))
                        {
                            if (Cancelled(request))
                            {
                                IntPtr owner;
                                if (OpenPrinter(request.printer, out owner, IntPtr.Zero))
                                {
                                    try { SetJob(owner, job, 0, IntPtr.Zero, 5); }
                                    finally { ClosePrinter(owner); }
                                }
                                break;
                            }
                        }
                    });
                    watcher.IsBackground = true;
                    watcher.Start();
                }
                // The offsets let pages be drawn from the physical sheet corner rather than from
                // the printable-area corner that device coordinates start at.
                int dpiX = GetDeviceCaps(dc, 88), dpiY = GetDeviceCaps(dc, 90);
                int offsetX = GetDeviceCaps(dc, 112), offsetY = GetDeviceCaps(dc, 113);
                Check(dpiX > 0 && dpiY > 0, "Драйвер не вернул разрешение печати.");
                for (int i = 0; i < request.pages.Length; i++)
                {
                    if (Cancelled(request)) { return new { cancelled = true, pages = completed }; }
                    string file = request.pages[i];
                    // With indices 0, 0, 1 the DC is reset only before the third page. After a
                    // reset the abort procedure is set again, and resolution and offsets are
                    // re-read because the new mode can change them.
                    if (request.pageModes != null && i > 0 && request.pageModeIndices[i] != request.pageModeIndices[i - 1])
                    {
                        int modeIndex = request.pageModeIndices[i];
                        IntPtr resetDc = ResetDC(dc, modes[modeIndex]);
                        Check(resetDc != IntPtr.Zero,
                            "Драйвер не поддерживает смену длины отрезков в одном задании. Отключите объединение заданий.");
                        dc = resetDc; SetAbortProc(dc, callback);
                        selected = modeInfo[modeIndex];
                        dpiX = GetDeviceCaps(dc, 88); dpiY = GetDeviceCaps(dc, 90);
                        offsetX = GetDeviceCaps(dc, 112); offsetY = GetDeviceCaps(dc, 113);
                        Check(dpiX > 0 && dpiY > 0, "Драйвер не вернул разрешение отрезка.");
                    }
                    // A page whose path matches the previous one reuses the decoded image. With
                    // app-managed colour the file is loaded without embedded colour management,
                    // only its raw rows are kept, and the bitmap is disposed at once.
                    if (file != loadedPath)
                    {
                        if (loadedBitmap != null) { loadedBitmap.Dispose(); }
                        loadedBitmap = null; loadedRaster = null;
                        if (request.appManagedColor)
                        {
                            using (Bitmap bitmap = (Bitmap)Image.FromFile(file, false))
                            { loadedRaster = BitmapRaster(bitmap); }
                        }
                        else { loadedBitmap = Image.FromFile(file); }
                        loadedPath = file;
                    }
                    Check(StartPage(dc) > 0, "Не удалось начать страницу печати.");
                    if (request.appManagedColor)
                    {
                        Check(SetICMMode(dc, 4) != 0, "Windows не смог отключить повторную цветокоррекцию страницы.");
                        Check(SetStretchBltMode(dc, 4) != 0, "Не удалось задать масштабирование страницы.");
                        SetBrushOrgEx(dc, 0, 0, IntPtr.Zero);
                        // The sheet size in millimetres becomes device pixels, so 210 mm at 600
                        // dpi gives 4961 px. Drawing at the negative offsets covers the whole
                        // sheet, including the unprintable edge. Stretch mode 4 is halftone, which
                        // is why the brush origin is set. Usage 0 means RGB values, 0x00CC0020 is
                        // a plain source copy, and the source height is passed positive by
                        // negating the header's negative height.
                        int destinationWidth = (int)Math.Round(Convert.ToDouble(selected["width"]) * dpiX / 25.4);
                        int destinationHeight = (int)Math.Round(Convert.ToDouble(selected["height"]) * dpiY / 25.4);
                        Check(StretchDIBits(dc, -offsetX, -offsetY, destinationWidth, destinationHeight,
                            0, 0, loadedRaster.info.width, -loadedRaster.info.height, loadedRaster.bits,
                            ref loadedRaster.info, 0, 0x00CC0020) > 0,
                            "Не удалось передать RGB-данные принтеру.");
                    }
                    else using (Graphics graphics = Graphics.FromHdc(dc))
                    {
                        // Pixel units make the rectangle match device pixels; the float size keeps
                        // fractional pixels of the millimetre conversion.
                        graphics.PageUnit = GraphicsUnit.Pixel;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(loadedBitmap, new RectangleF(-offsetX, -offsetY,
                            (float)(Convert.ToDouble(selected["width"]) * dpiX / 25.4),
                            (float)(Convert.ToDouble(selected["height"]) * dpiY / 25.4)));
                    }
                    Check(EndPage(dc) > 0, "Драйвер отменил печать страницы.");
                    completed++;
                    // Progress goes to standard error so that standard output carries only the
                    // final JSON; the third of ten pages prints ":3:10".
                    Console.Error.WriteLine("PRINT_STUDIO_PROGRESS:" + (i + 1) + ":" + request.pages.Length);
                    Console.Error.Flush();
                }
                // Cancellation after the last page returns before EndDoc, so started stays true
                // and the finally aborts the job.
                if (Cancelled(request)) { return new { cancelled = true, pages = completed }; }
                Check(EndDoc(dc) > 0, "Не удалось передать задание в очередь печати.");
                started = false;
                return new { ok = true, jobId = job, pagesSent = request.pages.Length };
            }
            catch
            {
                // A failure that comes with a cancel request, such as EndPage failing after the
                // abort procedure returned false, is reported as cancelled with the pages counted
                // so far; other failures propagate.
                if (Cancelled(request)) { return new { cancelled = true, pages = completed }; }
                throw;
            }
            finally
            {
                // Setting done stops the watcher. The event is disposed only if the watcher ended
                // within a second or never existed, because a watcher still waiting on it would
                // use a disposed handle. The DC is deleted here and zeroed so the outer finally
                // skips it.
                done.Set();
                if (watcher != null && watcher.Join(1000)) { done.Dispose(); }
                else if (watcher == null) { done.Dispose(); }
                if (started) { AbortDoc(dc); }
                GC.KeepAlive(callback);
                if (loadedBitmap != null) { loadedBitmap.Dispose(); }
                DeleteDC(dc); dc = IntPtr.Zero;
            }
        }
        finally
        {
            // A live DC reaches this point only from failures before the inner try; the native
            // mode buffers are freed after any DC that was built from them.
            if (dc != IntPtr.Zero) { DeleteDC(dc); }
            foreach (IntPtr pm in modes) { Marshal.FreeHGlobal(pm); }
        }
    }

    /// <summary>
    /// The selftest action needs no printer. Every other action requires an installed printer,
    /// allocates a DEVMODE of the size the driver reports, fills it with the driver's settings,
    /// overlays any saved state, and then dispatches. The finally frees the buffer and closes the
    /// printer handle for each action that returns or throws.
    /// </summary>
    static object Execute(Request request)
    {
        if (request.action == "selftest")
        {
            // Checks the pure helpers with fixed numbers and the native layouts for the current
            // bitness; sourceBits reports the pointer size, 8 or 4.
            Check(PaperDimensionMatches(913.892, 914, 600) && PaperDimensionMatches(609.854, 610, 600),
                "Округление формата плоттером ошибочно отклонено.");
            Check(!PaperDimensionMatches(913.7, 914, 600) && !PaperDimensionMatches(609, 610, 600)
                && !PaperDimensionMatches(914, 914, 0),
                "Неподдерживаемый формат ошибочно принят.");
            Check(BorderlessDimensionMatches(2400, 2400, 0, 101.6, 600)
                && BorderlessDimensionMatches(3660, 3660, 0, 152.4, 600)
                && !BorderlessDimensionMatches(2400, 2200, 60, 101.6, 600)
                && !BorderlessDimensionMatches(4961, 4961, 0, 101.6, 600),
                "Неверная проверка геометрии печати без полей.");
            Check(BorderlessSizeMatches(3032, 4400, 3032, 4400, 0, 0, 101.6, 152.4, 720, 720, true)
                && BorderlessSizeMatches(4400, 3032, 4400, 3032, 0, 0, 152.4, 101.6, 720, 720, true)
                && BorderlessSizeMatches(6116, 8518, 6116, 8518, 0, 0, 210, 297, 720, 720, true)
                && !BorderlessSizeMatches(3032, 4400, 3032, 4400, 0, 0, 101.6, 152.4, 720, 720, false)
                && !BorderlessSizeMatches(3032, 4400, 2960, 4400, 36, 0, 101.6, 152.4, 720, 720, true)
                && !BorderlessSizeMatches(3032, 4200, 3032, 4200, 0, 0, 101.6, 152.4, 720, 720, true)
                && !BorderlessSizeMatches(6116, 8518, 6116, 8518, 0, 0, 101.6, 152.4, 720, 720, true),
                "Неверная геометрия режима без полей с сохранением размера.");
            // In DOCINFOW the name pointer follows a 4-byte int, so alignment places it at 8 on
            // 64-bit and at 4 on 32-bit.
            Check(Marshal.OffsetOf(typeof(DocInfo), "name").ToInt64() == (IntPtr.Size == 8 ? 8 : 4),
                "Неверное выравнивание DOCINFO.");
            Check(Marshal.SizeOf(typeof(PrinterInfo2)) == (IntPtr.Size == 8 ? 136 : 84),
                "Неверное выравнивание PRINTER_INFO_2.");
            Check(Marshal.SizeOf(typeof(BitmapInfo)) == 40, "Неверное выравнивание BITMAPINFOHEADER.");
            using (Bitmap bitmap = new Bitmap(2, 2, PixelFormat.Format24bppRgb))
            {
                bitmap.SetPixel(0, 0, Color.FromArgb(10, 20, 30));
                bitmap.SetPixel(0, 1, Color.FromArgb(40, 50, 60));
                Raster raster = BitmapRaster(bitmap);
                // Blue is stored first, the second row starts at byte 8 because rows are padded to
                // a stride of 8, and the height is negative.
                Check(raster.bits[0] == 30 && raster.bits[1] == 20 && raster.bits[2] == 10
                    && raster.bits[8] == 60 && raster.info.height == -2,
                    "Неверный порядок RGB-каналов или строк.");
            }
            return new { ok = true, sourceBits = IntPtr.Size };
        }
        Check(!string.IsNullOrEmpty(request.printer) && request.printer.Length <= 512, "Не выбран принтер.");
        Check(PrinterSettings.InstalledPrinters.Cast<string>().Contains(request.printer), "Принтер не установлен.");
        IntPtr printer;
        Check(OpenPrinter(request.printer, out printer, IntPtr.Zero), "Не удалось открыть принтер.");
        IntPtr mode = IntPtr.Zero;
        try
        {
            // With no buffers and mode 0, DocumentProperties returns the byte count the settings
            // need; anything below 220 cannot hold the public fields.
            int needed = DocumentProperties(IntPtr.Zero, printer, request.printer, IntPtr.Zero, IntPtr.Zero, 0);
            Check(needed >= 220 && needed <= 1024 * 1024, "Драйвер вернул неверный размер настроек.");
            mode = Marshal.AllocHGlobal(needed);
            Check(DocumentProperties(IntPtr.Zero, printer, request.printer, mode, IntPtr.Zero, OutBuffer) == 1,
                "Не удалось прочитать настройки драйвера.");
            if (!string.IsNullOrEmpty(request.state))
            {
                byte[] state = Convert.FromBase64String(request.state);
                // The saved state must fit the buffer just allocated, and its stored public size
                // at 68 must cover the public fields.
                Check(state.Length >= 220 && state.Length <= needed,
                    "Настройки драйвера устарели. Выберите принтер заново.");
                int size = BitConverter.ToUInt16(state, 68) + BitConverter.ToUInt16(state, 70);
                Check(size == state.Length && BitConverter.ToUInt16(state, 68) >= 220,
                    "Неверный формат настроек драйвера.");
                Marshal.Copy(state, 0, mode, state.Length);
                Check(DocumentProperties(IntPtr.Zero, printer, request.printer, mode, mode, OutBuffer | InBuffer) == 1,
                    "Не удалось восстановить настройки драйвера.");
            }
            string port = Port(printer);
            // Forces app-managed colour on the mode, then requires an information context to
            // accept ICM mode 4, colour handled outside the DC; it reports the value now stored at
            // offset 188.
            if (request.action == "color-check")
            {
                request.appManagedColor = true;
                ManagedMode(request, printer, mode);
                IntPtr dc = CreateIC("WINSPOOL", request.printer, null, mode);
                Check(dc != IntPtr.Zero, "Не удалось проверить цветовой контекст.");
                try
                {
                    Check(SetICMMode(dc, 4) != 0, "Драйвер не поддерживает цвет, подготовленный приложением.");
                    return new { ok = true, icm = true, bpp = Marshal.ReadInt32(mode, 188) };
                }
                finally { DeleteDC(dc); }
            }
            // Shows the driver's own dialog on the current thread, owned by the given window
            // handle or by none when the handle is zero.
            if (request.action == "configure")
            {
                long parent = 0;
                if (!string.IsNullOrEmpty(request.parent)) { long.TryParse(request.parent, out parent); }
                IntPtr windowParent = new IntPtr(parent);
                uint dialogThread = GetCurrentThreadId();
                // The timer fires once after 3000 ms on a pool thread and posts to the dialog
                // thread's windows; it is disposed once the dialog call returns.
                Timer dialogTest = request.testAutoCancel ? new Timer(_ => {
                    EnumThreadWindows(dialogThread, (window, argument) => {
                        PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
                        return true;
                    }, IntPtr.Zero);
                }, null, 3000, Timeout.Infinite) : null;
                int dialogResult;
                // Prompt shows the dialog over the input and output buffers. A result of 2 means the
                // user cancelled.
                try { dialogResult = DocumentProperties(windowParent, printer, request.printer, mode, mode, OutBuffer | Prompt | InBuffer); }
                finally { if (dialogTest != null) { dialogTest.Dispose(); } }
                // On cancel, a cancelled object is printed and the process exits with code 0 at
                // once, so Main writes nothing further.
                if (dialogResult == 2) { Console.WriteLine(Json.Serialize(new { cancelled = true })); Console.Out.Flush(); Environment.Exit(0); }
                Check(dialogResult == 1, "Драйвер не смог открыть свои настройки.");
            }
            else if (request.action == "size") { SetSize(request, printer, mode, port); }
            else if (request.action == "paper")
            {
                // Selects the listed entry by key and writes its number. Paper numbers from 256 up
                // are driver-defined custom sizes, so their width and length are written as well,
                // with both mask bits set.
                List<Paper> papers = Papers(request.printer, port, mode);
                Paper paper = papers.Find(p => p.key == request.paperKey);
                Check(paper != null, "Бумага больше не доступна в выбранном драйвере.");
                Marshal.WriteInt16(mode, 78, (short)paper.id);
                int fields = Marshal.ReadInt32(mode, 72);
                fields = (fields | 2) & ~0x1000C; // paper id; no form name or custom size
                if (paper.id >= 256)
                {
                    Marshal.WriteInt16(mode, 82, (short)Math.Round(paper.width * 10));
                    Marshal.WriteInt16(mode, 80, (short)Math.Round(paper.height * 10));
                    fields |= 8 | 4; // paper width and length
                }
                Marshal.WriteInt32(mode, 72, fields);
                Check(DocumentProperties(IntPtr.Zero, printer, request.printer, mode, mode, OutBuffer | InBuffer) == 1,
                    "Драйвер отклонил выбранную бумагу.");
            }
            else if (request.action == "print") { return Print(request, printer, mode, port); }
            else if (request.action != "info") { throw new InvalidOperationException("Неизвестная операция."); }
            // Only the info, configure, size and paper actions reach here; configure prints the
            // description itself and exits instead of returning.
            Dictionary<string, object> result = Info(request.printer, port, mode);
            if (request.action == "configure")
            {
                Console.WriteLine(Json.Serialize(result));
                Console.Out.Flush();
                Environment.Exit(0);
            }
            return result;
        }
        finally
        {
            if (mode != IntPtr.Zero) { Marshal.FreeHGlobal(mode); }
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// The configure action shows driver UI on this thread, which needs a single-threaded
    /// apartment. Input and output use UTF-8 without a byte order mark, the whole of standard input
    /// is read as one request, and exactly one JSON object is written unless an action exits on its
    /// own. The return value is 0 on success and 1 on any exception.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            string input = Console.In.ReadToEnd();
            // Checked after the full read, against the serializer's 4 MiB limit.
            Check(input.Length <= Json.MaxJsonLength, "Слишком большое задание.");
            Console.WriteLine(Json.Serialize(Execute(Json.Deserialize<Request>(input))));
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(Json.Serialize(new { error = e.Message }));
            return 1;
        }
    }
}
