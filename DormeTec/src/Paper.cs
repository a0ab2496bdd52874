/*
 * Writes defaults for the virtual printer through the Win32 spooler API. OutlineFonts edits one
 * 16-bit value inside the driver's raw PrinterData blob. Apply reads the printer's DEVMODE and
 * changes the paper size and, when Const.UsesPostScript is set, the print quality, resolution and
 * TrueType option. It then stores the result either as the current user's default or as the global
 * default. Both methods open a printer handle and close it in a finally block, and Apply also
 * frees its unmanaged DEVMODE buffer there.
 */
using System;
using System.Runtime.InteropServices;

namespace DormeTec
{
    // Ustawia domyslny format papieru i opcje PostScript wirtualnej drukarki.
    // Zmiana do sterownika (per uzytkownik) albo do ustawien dla wszystkich
    // uzytkownikow - nowe konta dziedzicza ustawienia serwera wydruku.
    internal static class Paper
    {
        /// <summary>
        /// Matches the Win32 PRINTER_DEFAULTS layout. Here only DesiredAccess is set, and both
        /// pointers stay null.
        /// </summary>
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// One DEVMODE pointer. The same layout serves level 8, whose PRINTER_INFO_8 also holds
        /// only a DEVMODE pointer.
        /// </summary>
        private struct PRINTER_INFO_9
        {
            public IntPtr pDevMode;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true,
            EntryPoint = "OpenPrinterW")]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        /// <summary>
        /// Second binding of OpenPrinterW that passes PRINTER_DEFAULTS to request a specific access
        /// mask.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true,
            EntryPoint = "OpenPrinterW")]
        private static extern bool OpenPrinterAs(string name, out IntPtr handle,
            ref PRINTER_DEFAULTS defaults);

        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true,
            EntryPoint = "DocumentPropertiesW")]
        private static extern int DocumentProperties(IntPtr window, IntPtr printer,
            string device, IntPtr output, IntPtr input, int mode);

        [DllImport("winspool.drv", SetLastError = true, EntryPoint = "SetPrinterW")]
        private static extern bool SetPrinter(IntPtr handle, int level, ref PRINTER_INFO_9 info, int command);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "GetPrinterDataW")]
        private static extern int GetPrinterData(IntPtr handle, string name, out int type,
            byte[] data, int size, out int needed);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "SetPrinterDataW")]
        private static extern int SetPrinterData(IntPtr handle, string name, int type,
            byte[] data, int size);

        /// <summary>Wlacza dla sterownika czcionki konturowe: zeruje w danych
        /// PrinterData slowo o wartosci 100. Tylko odczyt i zapis, bez
        /// restartu spoolera.</summary>
        public static bool OutlineFonts(Action<string> log)
        {
            // 0xF000C is PRINTER_ALL_ACCESS: the standard required rights plus administer and use.
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = 0xF000C };
            IntPtr h;
            if (!OpenPrinterAs("Print-to-PDF-RemoteAdmin.pl", out h, ref defaults))
            {
                log("Czcionki konturowe: nie mozna otworzyc drukarki: " + Marshal.GetLastWin32Error());
                return false;
            }
            try
            {
                int type, needed;
                // The first call has no buffer and only reports the needed size. Fewer than 24
                // bytes cannot hold the words at offsets 20 and 22 checked below.
                GetPrinterData(h, "PrinterData", out type, null, 0, out needed);
                if (needed < 24)
                {
                    log("Czcionki konturowe: brak danych PrinterData (" + needed + " B)");
                    return false;
                }

                var data = new byte[needed];
                var status = GetPrinterData(h, "PrinterData", out type, data, data.Length, out needed);
                if (status != 0)
                {
                    log("Czcionki konturowe: odczyt PrinterData, blad " + status);
                    return false;
                }
                // Logs at most the first 48 bytes as hex for diagnosis.
                log("PrinterData (" + data.Length + " B): " +
                    BitConverter.ToString(data, 0, Math.Min(48, data.Length)));

                // Zwykle szukane slowo o wartosci 100 lezy na pozycji 20.
                int field = -1;
                // Offset 20 is checked first. Otherwise the first 64 bytes are scanned at even
                // offsets for 100 followed by 600, and i+3 keeps both words inside the data.
                if (Word(data, 20) == 100) field = 20;
                else
                {
                    // Inny uklad wpisu - szukamy w pierwszych 64 bajtach pary
                    // slow 100 i 600.
                    for (var i = 0; i + 3 < Math.Min(64, data.Length) && field < 0; i += 2)
                        if (Word(data, i) == 100 && Word(data, i + 2) == 600)
                            field = i;
                }
                if (field < 0)
                {
                    // No match counts as success only when offset 20 already holds 0 and offset 22
                    // holds 1 to 10000. Otherwise nothing is written and false is returned.
                    var already = Word(data, 20) == 0 && Word(data, 22) > 0 && Word(data, 22) <= 10000;
                    log("Czcionki konturowe: " + (already ? "juz ustawione" : "nie rozpoznano ukladu danych, bez zmian"));
                    return already;
                }

                // Zeroes both bytes of the little-endian word and writes the whole blob back with
                // the type it was read with.
                data[field] = 0;
                data[field + 1] = 0;
                status = SetPrinterData(h, "PrinterData", type, data, data.Length);
                log("Czcionki konturowe: ustawiono 0 na pozycji " + field + ", wynik " + status);
                return status == 0;
            }
            finally
            {
                ClosePrinter(h);
            }
        }

        private static int Word(byte[] data, int at)
        {
            // Little-endian unsigned 16-bit read. Bytes 0x64 0x00 give 100.
            return data[at] | (data[at + 1] << 8);
        }

        public static void Apply(int paper, bool allUsers)
        {
            bool ps = Const.UsesPostScript;
            // Nothing to do when no paper size is given and the PostScript options are off.
            if (paper <= 0 && !ps) return;

            IntPtr h;
            bool opened;
            if (allUsers)
            {
                // The all-users path asks for administer access because the change goes to the
                // global default. The per-user path opens with default access.
                var defaults = new PRINTER_DEFAULTS { DesiredAccess = 0xF000C };
                opened = OpenPrinterAs("Print-to-PDF-RemoteAdmin.pl", out h, ref defaults);
            }
            else
            {
                opened = OpenPrinter("Print-to-PDF-RemoteAdmin.pl", out h, IntPtr.Zero);
            }
            if (!opened)
                throw new InvalidOperationException("Nie mozna otworzyc drukarki: " +
                    Marshal.GetLastWin32Error());

            IntPtr dev = IntPtr.Zero;
            try
            {
                // Mode 0 only asks for the DEVMODE size, which includes the driver's private data.
                int size = DocumentProperties(IntPtr.Zero, h, "Print-to-PDF-RemoteAdmin.pl",
                    IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0) throw new InvalidOperationException("Brak ustawien sterownika.");

                dev = Marshal.AllocHGlobal(size);
                // Mode 2, DM_OUT_BUFFER, fills dev with the current settings.
                if (DocumentProperties(IntPtr.Zero, h, "Print-to-PDF-RemoteAdmin.pl", dev,
                        IntPtr.Zero, 2) < 0)
                    throw new InvalidOperationException("Nie mozna odczytac ustawien drukarki.");

                // Offsets follow the DEVMODEW layout: dmFields at 72, dmPaperSize at 78,
                // dmPrintQuality at 90, dmYResolution at 96 and dmTTOption at 98.
                int fields = Marshal.ReadInt32(dev, 72);
                if (paper > 0)
                {
                    // PaperSize bez PaperWidth/PaperLength i nazwy formularza, bo
                    // wymiary zwiazane z poprzednim formatem zostawialyby niespojny wpis.
                    fields = (fields | 0x00000002) & ~0x0001000C;
                    Marshal.WriteInt16(dev, 78, (short)paper);
                }
                if (ps)
                {
                    // Czcionki konturowe + 600 dpi, zeby PDF uzyskal
                    // wektorowy tekst przygotowany dla PostScript.
                    fields |= 0x00006400;
                    Marshal.WriteInt16(dev, 90, 600);
                    Marshal.WriteInt16(dev, 96, 600);
                    Marshal.WriteInt16(dev, 98, 4);
                }
                Marshal.WriteInt32(dev, 72, fields);
                // Mode 10 is DM_IN_BUFFER plus DM_OUT_BUFFER: the driver merges the edits and
                // writes its result back into the same buffer. The return value is not checked.
                DocumentProperties(IntPtr.Zero, h, "Print-to-PDF-RemoteAdmin.pl", dev, dev, 10);

                var info = new PRINTER_INFO_9 { pDevMode = dev };
                // Level 8 stores the global default DEVMODE, level 9 the current user's.
                if (!SetPrinter(h, allUsers ? 8 : 9, ref info, 0))
                    throw new InvalidOperationException("Nie mozna zapisac ustawien drukarki: " +
                        Marshal.GetLastWin32Error());
            }
            finally
            {
                // Runs on every exit after the handle was opened, including when an exception is
                // thrown.
                if (dev != IntPtr.Zero) Marshal.FreeHGlobal(dev);
                ClosePrinter(h);
            }
        }
    }
}
