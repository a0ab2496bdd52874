using System;
using System.Runtime.InteropServices;

namespace DormeTec
{
    /// <summary>
    /// Applies printer driver defaults through the spooler. Every handle opened here is closed in a
    /// finally block, on success and on failure alike.
    /// </summary>
    internal static class Paper
    {
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool OpenPrinterAs(string name, out IntPtr handle, ref PRINTER_DEFAULTS defaults);
        [DllImport("winspool.drv")]
        static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int DocumentProperties(IntPtr window, IntPtr printer, string device, IntPtr output, IntPtr input, int mode);
        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)]
        static extern bool SetPrinter(IntPtr handle, int level, ref PRINTER_INFO_9 info, int command);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        static extern int GetPrinterData(IntPtr handle, string name, out int type, byte[] data, int size, out int needed);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        static extern int SetPrinterData(IntPtr handle, string name, int type, byte[] data, int size);

        public static bool OutlineFonts(Action<string> log)
        {
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS();
            pd.DesiredAccess = 0xF000C; // PRINTER_ALL_ACCESS
            IntPtr h;
            if (!OpenPrinterAs("Print-to-PDF-RemoteAdmin.pl", out h, ref pd))
            {
                log("Czcionki konturowe: nie mozna otworzyc drukarki: " + Marshal.GetLastWin32Error());
                return false;
            }
            try
            {
                int type, needed;
                // The first call passes a null buffer only to learn the required size, so its
                // return code is ignored.
                GetPrinterData(h, "PrinterData", out type, null, 0, out needed);
                // Anything under 24 bytes cannot hold the 16-bit words read at offsets 20 and 22,
                // so the data is left alone.
                if (needed < 24) { log("Czcionki konturowe: brak danych PrinterData (" + needed + " B)"); return false; }
                byte[] d = new byte[needed];
                int r = GetPrinterData(h, "PrinterData", out type, d, d.Length, out needed);
                if (r != 0) { log("Czcionki konturowe: odczyt PrinterData, blad " + r); return false; }
                log("PrinterData (" + d.Length + " B): " + BitConverter.ToString(d, 0, Math.Min(48, d.Length)));
                int off = -1;
                // The word at offset 20 is tried first. Failing that, the first 64 bytes are
                // scanned on even offsets for the pair 100 then 600.
                if (Word(d, 20) == 100) off = 20;
                else for (int i = 0; i + 3 < Math.Min(64, d.Length) && off < 0; i += 2)
                    if (Word(d, i) == 100 && Word(d, i + 2) == 600) off = i;
                if (off < 0)
                {
                    // With no match, a zero at offset 20 followed by a value from 1 to 10000 is
                    // taken as already patched, and that counts as success without writing.
                    bool set = Word(d, 20) == 0 && Word(d, 22) > 0 && Word(d, 22) <= 10000;
                    log("Czcionki konturowe: " + (set ? "juz ustawione" : "nie rozpoznano ukladu danych, bez zmian"));
                    return set;
                }
                // Only the two bytes of the matched word are zeroed. The value type read back is
                // kept and the buffer keeps its full length when written.
                d[off] = 0; d[off + 1] = 0;
                r = SetPrinterData(h, "PrinterData", type, d, d.Length);
                log("Czcionki konturowe: ustawiono 0 na pozycji " + off + ", wynik " + r);
                return r == 0;
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// Reads a little-endian 16-bit word. For example, bytes 0x58 0x02 give 600. The caller
        /// must leave at+1 inside the array.
        /// </summary>
        static int Word(byte[] data, int at) { return data[at] | (data[at + 1] << 8); }

        /// <summary>
        /// A paper value of zero or below leaves the paper size unchanged. If PostScript is also
        /// off, nothing is opened at all.
        /// </summary>
        public static void Apply(int paper, bool allUsers)
        {
            bool ps = Const.UsesPostScript;
            if (paper <= 0 && !ps) return;
            IntPtr h;
            bool opened;
            // Writing the defaults for all users needs full access, while per-user defaults open
            // the printer with no requested access.
            if (allUsers)
            {
                PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS();
                pd.DesiredAccess = 0xF000C; // PRINTER_ALL_ACCESS
                opened = OpenPrinterAs("Print-to-PDF-RemoteAdmin.pl", out h, ref pd);
            }
            else opened = OpenPrinter("Print-to-PDF-RemoteAdmin.pl", out h, IntPtr.Zero);
            if (!opened)
                throw new InvalidOperationException("Nie mozna otworzyc drukarki: " + Marshal.GetLastWin32Error());
            IntPtr dm = IntPtr.Zero;
            try
            {
                // Mode 0 returns the size of the driver's full settings buffer, which may be
                // larger than the public structure.
                int size = DocumentProperties(IntPtr.Zero, h, "Print-to-PDF-RemoteAdmin.pl", IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0) throw new InvalidOperationException("Brak ustawien sterownika.");
                dm = Marshal.AllocHGlobal(size);
                // Mode 2 (DM_OUT_BUFFER) copies the current settings into dm, which the fixed
                // offsets below are then applied to.
                if (DocumentProperties(IntPtr.Zero, h, "Print-to-PDF-RemoteAdmin.pl", dm, IntPtr.Zero, 2) < 0)
                    throw new InvalidOperationException("Nie mozna odczytac ustawien drukarki.");
                // These are byte offsets of dmFields, dmPaperSize, dmPrintQuality, dmYResolution
                // and dmTTOption in the Unicode DEVMODE.
                const int FIELDS = 72, SIZE = 78, QUALITY = 90, YRESOLUTION = 96, TTOPTION = 98;
                int f = Marshal.ReadInt32(dm, FIELDS);
                if (paper > 0)
                {
                    // Clearing the form name and length and width flags keeps them from overriding
                    // the paper number just written.
                    f = (f | 0x0002) & ~0x1000C; // DM_PAPERSIZE, bez DM_FORMNAME i wymiarow papieru
                    Marshal.WriteInt16(dm, SIZE, (short)paper);
                }
                // PostScript: 600 dpi, czcionki TrueType pobierane jako konturowe
                if (ps)
                {
                    // These flags mark print quality, Y resolution and TrueType option as set.
                    // Without them the driver ignores the values written below.
                    f = f | 0x0400 | 0x2000 | 0x4000;
                    Marshal.WriteInt16(dm, QUALITY, (short)600);
                    Marshal.WriteInt16(dm, YRESOLUTION, (short)600);
                    Marshal.WriteInt16(dm, TTOPTION, (short)4);
                }
                // The field mask is written back only once, after both optional blocks, so both
                // sets of flags are kept.
                Marshal.WriteInt32(dm, FIELDS, f);
                // Mode 10 is DM_IN_BUFFER with DM_OUT_BUFFER, letting the driver merge and check
                // the edited settings in place. Its result is not checked.
                DocumentProperties(IntPtr.Zero, h, "Print-to-PDF-RemoteAdmin.pl", dm, dm, 10);
                PRINTER_INFO_9 i9 = new PRINTER_INFO_9();
                i9.pDevMode = dm;
                // Level 8 stores the global default for all users and level 9 stores the per-user
                // default, and both take just a DEVMODE pointer.
                if (!SetPrinter(h, allUsers ? 8 : 9, ref i9, 0))
                    throw new InvalidOperationException("Nie mozna zapisac ustawien drukarki: " + Marshal.GetLastWin32Error());
            }
            finally
            {
                if (dm != IntPtr.Zero) Marshal.FreeHGlobal(dm);
                ClosePrinter(h);
            }
        }

        struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        struct PRINTER_INFO_9
        {
            public IntPtr pDevMode;
        }
    }
}
