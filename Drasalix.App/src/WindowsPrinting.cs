/*
 * Prints a list of sheets on a named Windows printer by calling the spooler and GDI through
 * P/Invoke. Print opens the printer and copies its DEVMODE into unmanaged memory. It patches
 * orientation, paper, copies, collation and duplex at fixed offsets, has the driver validate the
 * result, then creates a device context from it. Each sheet is then rasterised, flipped into a
 * bottom-up bitmap and stretched onto its own page between StartDoc/EndDoc and StartPage/EndPage.
 * One finally block releases every handle and buffer and aborts a job left open by an early
 * return; failures come back as a message string, not an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Drasalix.Editor;
using SkiaSharp;

namespace Drasalix.App;

/// <summary>
/// Printing through the Windows driver. The printers are asked of Windows
/// directly and each page is handed over as a rendered raster.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsPrinting
{
    // Offsets into the DEVMODE structure, its shape fixed by Windows.
    const int OffFields = 72;
    /// <summary>
    /// Each field written at these offsets also needs its flag set in the word at OffFields, so the
    /// driver knows the value was supplied.
    /// </summary>
    const int OffOrientation = 76;
    const int OffPaperSize = 78;
    const int OffCopies = 86;
    const int OffDuplex = 94;
    const int OffCollate = 100;

    /// <summary>
    /// Bits of the dmFields word naming which DEVMODE members carry values.
    /// </summary>
    const int DmOrientation = 0x0001, DmPaperSize = 0x0002, DmCopies = 0x0100;
    const int DmDuplex = 0x1000, DmCollate = 0x8000;
    /// <summary>
    /// DocumentProperties modes: DmOutBuffer fills the buffer passed out, DmInBuffer merges the
    /// buffer passed in.
    /// </summary>
    const int DmOutBuffer = 2, DmInBuffer = 8;
    /// <summary>
    /// Indexes passed to GetDeviceCaps.
    /// </summary>
    const int HorzRes = 8, VertRes = 10, LogPixelsX = 88, LogPixelsY = 90;
    const int PhysicalOffsetX = 112, PhysicalOffsetY = 113;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string name, out nint printer, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int DocumentProperties(nint hwnd, nint printer, string device,
        nint devModeOut, nint devModeIn, int mode);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetDefaultPrinter(char[] buffer, ref int size);

    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateDC(string driver, string device, string? output, nint devMode);

    [DllImport("gdi32.dll")]
    static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    static extern int GetDeviceCaps(nint dc, int index);

    [DllImport("gdi32.dll", EntryPoint = "StartDocW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int StartDoc(nint dc, ref DocInfo info);

    [DllImport("gdi32.dll")]
    static extern int EndDoc(nint dc);

    [DllImport("gdi32.dll")]
    static extern int AbortDoc(nint dc);

    [DllImport("gdi32.dll")]
    static extern int StartPage(nint dc);

    [DllImport("gdi32.dll")]
    static extern int EndPage(nint dc);

    [DllImport("gdi32.dll")]
    static extern int StretchDIBits(nint dc, int x, int y, int w, int h,
        int sx, int sy, int sw, int sh, nint bits, ref BitmapInfoHeader info,
        uint usage, uint rop);

    /// <summary>
    /// The well-known paper code for a sheet of this size, matching whatever
    /// orientation it lies in; 0 (from the printer) when it is none of them.
    /// </summary>
    static short PaperCode(float w, float h)
    {
        float a = Math.Min(w, h), b = Math.Max(w, h);   // portrait-normalised
        var known = new[]                                // width, height in points
        {
            ((short)1, 612f, 792f),     // Letter, DMPAPER_LETTER
            ((short)5, 612f, 1008f),    // Legal
            ((short)3, 792f, 1224f),    // Tabloid
            ((short)9, 595f, 842f),     // A4
            ((short)8, 842f, 1191f),    // A3
            ((short)11, 420f, 595f),    // A5
        };
        // Both sides must match within 4 points, so an 842 by 595 landscape sheet normalises to
        // 595 by 842 and returns 9.
        foreach (var (code, kw, kh) in known)
            if (Math.Abs(kw - a) < 4 && Math.Abs(kh - b) < 4)
                return code;
        // Print sets DmPaperSize only for a positive code, so 0 leaves the printer's current paper
        // in place.
        return 0;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DocInfo
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string? DocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Output;
        [MarshalAs(UnmanagedType.LPWStr)] public string? DataType;
        public int Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter,
                   ClrUsed, ClrImportant;
    }

    /// <summary>The printer set as default, or null.</summary>
    public static string? DefaultPrinter()
    {
        try
        {
            int size = 0;
            // The call without a buffer only reports the needed length in characters, terminating
            // null included; its return value is ignored.
            GetDefaultPrinter(null!, ref size);
            if (size <= 0) return null;
            var buffer = new char[size];
            // size - 1 drops the terminating null, and Math.Max keeps a zero size from going
            // negative.
            return GetDefaultPrinter(buffer, ref size)
                ? new string(buffer, 0, Math.Max(0, size - 1)) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Sends the pages to a printer. Each is rendered at its own size, so a
    /// mixed document keeps each page's size. Returns why it failed, or null
    /// when it went.
    /// </summary>
    public static unsafe string? Print(IReadOnlyList<Sheet> sheets, string printer,
                                       int copies, PrintSides sides, string title)
    {
        // An empty list starts no job and counts as success.
        if (sheets.Count == 0) return null;
        // Zero means not acquired, and the finally block releases only the nonzero ones.
        nint handle = 0, devMode = 0, dc = 0;
        // True only between a successful StartDoc and EndDoc, so any return or exception in that
        // span makes the finally block abort the job.
        bool printing = false;
        try
        {
            if (!OpenPrinter(printer, out handle, 0))
                return $"Windows could not open the printer (error {Marshal.GetLastWin32Error()}).";

            // Mode 0 with no buffers returns the size of the driver's full DEVMODE, which can
            // exceed the public structure because of driver-private data.
            int size = DocumentProperties(0, handle, printer, 0, 0, 0);
            if (size <= 0) return "The printer's settings could not be read.";
            devMode = Marshal.AllocHGlobal(size);
            // Loading the printer's current settings first means every field not changed below
            // keeps the driver's value.
            if (DocumentProperties(0, handle, printer, devMode, 0, DmOutBuffer) < 0)
                return "The printer's settings could not be read.";

            // Orientation and paper are taken from the first page.
            int fields = Marshal.ReadInt32(devMode, OffFields);
            // A sheet with equal sides counts as portrait.
            bool landscape = sheets[0].Width > sheets[0].Height;
            Marshal.WriteInt16(devMode, OffOrientation,
                (short)(landscape ? 2 /*landscape*/ : 1 /*portrait*/));
            fields |= DmOrientation;
            short paper = PaperCode(sheets[0].Width, sheets[0].Height);
            if (paper > 0)
            {
                Marshal.WriteInt16(devMode, OffPaperSize, paper);
                fields |= DmPaperSize;
            }

            // 0 copies becomes 1 and 5000 becomes 999, keeping the value inside a short.
            Marshal.WriteInt16(devMode, OffCopies, (short)Math.Clamp(copies, 1, 999));
            fields |= DmCopies;
            Marshal.WriteInt16(devMode, OffCollate, 1);
            fields |= DmCollate;
            Marshal.WriteInt16(devMode, OffDuplex, sides switch
            {
                PrintSides.BothSidesLongEdge => 2,    // DMDUP_VERTICAL: flip on the long edge
                PrintSides.BothSidesShortEdge => 3,   // DMDUP_HORIZONTAL
                _ => 1,                      // DMDUP_SIMPLEX
            });
            fields |= DmDuplex;
            // The collected flags are written back once, after all fields are set.
            Marshal.WriteInt32(devMode, OffFields, fields);

            // Passing the same buffer in and out lets the driver merge and correct the requested
            // values in place before CreateDC uses them.
            if (DocumentProperties(0, handle, printer, devMode, devMode, DmInBuffer | DmOutBuffer) < 0)
                return "The printer did not accept the print settings.";

            dc = CreateDC("WINSPOOL", printer, null, devMode);
            if (dc == 0)
                return $"Windows could not start printing on this printer (error {Marshal.GetLastWin32Error()}).";

            // The resolution is read from the device context built on the validated settings, so
            // it reflects the chosen paper and orientation.
            int dpi = GetDeviceCaps(dc, LogPixelsX);
            int dpiY = GetDeviceCaps(dc, LogPixelsY);
            // The physical offsets are the unprintable margin in device pixels; the page is drawn
            // shifted back by them.
            int originX = GetDeviceCaps(dc, PhysicalOffsetX);
            int originY = GetDeviceCaps(dc, PhysicalOffsetY);
            if (dpi <= 0 || dpiY <= 0)
                return "The printer did not report its resolution.";

            var doc = new DocInfo { Size = Marshal.SizeOf<DocInfo>(), DocName = title };
            if (StartDoc(dc, ref doc) <= 0)
                return $"The print job could not be started (error {Marshal.GetLastWin32Error()}).";
            printing = true;

            // Rasterising at no more than 300 dpi bounds memory: on a 600 by 600 dpi printer the
            // sheet renders at 300 dpi and StretchDIBits scales it up.
            float rasterDpi = Math.Min(300, Math.Min(dpi, dpiY));
            foreach (var sheet in sheets)
            {
                if (StartPage(dc) <= 0) return "The printer refused a page.";

                // The raster is disposed at the end of each iteration, so only one page image is
                // held at a time.
                using var pixels = PrintPlanner.RenderSheet(sheet, rasterDpi);
                int stride = pixels.RowBytes;
                int height = pixels.Height;
                // Sized as row length times height, so any row padding in the source is copied
                // too.
                nint bits = Marshal.AllocHGlobal(stride * height);
                try
                {
                    // Windows draws a bottom-up DIB, so the rows are turned around.
                    byte* src = (byte*)pixels.GetPixels();
                    byte* dst = (byte*)bits;
                    // Source row 0 lands in the last destination row; the positive Height in the
                    // header marks the bitmap as bottom-up.
                    for (int row = 0; row < height; row++)
                        Buffer.MemoryCopy(src + (long)row * stride,
                                          dst + (long)(height - 1 - row) * stride,
                                          stride, stride);

                    var info = new BitmapInfoHeader
                    {
                        Size = Marshal.SizeOf<BitmapInfoHeader>(),
                        Width = pixels.Width, Height = height,
                        Planes = 1, BitCount = 32,
                    };
                    // Size on paper comes from the sheet's points, not the raster: a
                    // 612-point-wide sheet at 600 dpi gives 612 / 72 * 600 = 5100 pixels.
                    int destW = (int)Math.Round(sheet.Width / 72f * dpi);
                    int destH = (int)Math.Round(sheet.Height / 72f * dpiY);
                    const uint SrcCopy = 0x00CC0020;
                    // Starting at minus the physical offset puts the page's corner at the paper's
                    // corner instead of the printable area's, so the margin crops the picture
                    // rather than shifting it.
                    int drawn = StretchDIBits(dc, -originX, -originY, destW, destH,
                        0, 0, pixels.Width, height, bits, ref info, 0, SrcCopy);
                    // Returning here leaves printing true, so bits is freed and then the whole job
                    // is aborted.
                    if (drawn <= 0) return "The printer did not take the page picture.";
                }
                finally { Marshal.FreeHGlobal(bits); }

                if (EndPage(dc) <= 0) return "The printer refused a page.";
            }

            // EndDoc's result is not checked; clearing printing keeps the finally block from
            // aborting the finished job.
            EndDoc(dc);
            printing = false;
            return null;
        }
        catch (Exception ex)
        {
            // The exception is logged and its message returned as the failure reason.
            AppLog.Write("Windows print", ex);
            return ex.Message;
        }
        finally
        {
            // The job is aborted while the device context is still valid, and the rest is released
            // in the reverse order of acquisition.
            if (printing) AbortDoc(dc);
            if (dc != 0) DeleteDC(dc);
            if (devMode != 0) Marshal.FreeHGlobal(devMode);
            if (handle != 0) ClosePrinter(handle);
        }
    }
}
