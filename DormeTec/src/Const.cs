using System;
using System.IO;

namespace DormeTec
{
    // Foldery wspolne dla calego komputera: kolejka wydrukow i licencja.
    static class Const
    {
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRINT-PDF-RemoteAdmin.pl"); }
        }

        public static string QueueDir { get { return Path.Combine(DataDir, "queue"); } }

        public static string LicenseDir { get { return Path.Combine(DataDir, "license"); } }

        // Sterownik drukarki jest sterownikiem PostScript.
        public static bool UsesPostScript { get { return true; } }
    }
}
