using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DormeTec
{
    // Jedna dostepna aktualizacja.
    internal class UpdateInfo
    {
        public string Version = "";
        public long Size;
        public string Notes = "";
        public string Url = "";
        public string Sha256 = "";
        public bool HasFile { get { return Url.Length > 0; } }
    }

    internal static class Updater
    {
        // Opis najnowszej wersji lezy obok strony pobierania; wartosc UpdateUrl komputera go zastepuje.
        const string VendorUrl = "https://vendor.example/files/print-to-pdf/latest.json";

        public static void Log(string message)
        {
            Util.Log(AgentContext.LogFile, "Aktualizacja: " + message);
        }

        static string Address()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PRINT-PDF-RemoteAdmin.pl"))
            {
                string url = key == null ? null : key.GetValue("UpdateUrl") as string;
                return string.IsNullOrEmpty(url) ? VendorUrl : url;
            }
        }

        // Nowsza wersja albo null, gdy zainstalowana jest aktualna.
        public static UpdateInfo Check()
        {
            Uri address = new Uri(Address());
            string text;
            using (WebClient web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                text = web.DownloadString(address);
            }
            Dictionary<string, object> o = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            if (o == null) throw new InvalidDataException("Nieprawidlowy opis aktualizacji.");
            UpdateInfo info = new UpdateInfo();
            info.Version = Json.Str(o, "version");
            info.Size = Json.Long(o, "size");
            info.Sha256 = Json.Str(o, "sha256");
            info.Notes = Json.Str(o, "notes");
            string file = Json.Str(o, "file");
            if (file.Length > 0) info.Url = new Uri(address, file).AbsoluteUri;
            Log("sprawdzenie: " + (info.Version.Length > 0 ? info.Version : "?") + ", zainstalowana " + Ver.Text);
            return Newer(info.Version, Ver.Text) ? info : null;
        }

        // Wersje typu 20261204-40 porownywane liczba po liczbie.
        static bool Newer(string offered, string installed)
        {
            MatchCollection a = Regex.Matches(offered, @"\d+"), b = Regex.Matches(installed, @"\d+");
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                long x = i < a.Count ? long.Parse(a[i].Value) : 0, y = i < b.Count ? long.Parse(b[i].Value) : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        // Plik zgodny z opisem: rozmiar (gdy podany) i SHA-256.
        public static bool Verify(string path, UpdateInfo info)
        {
            if (info.Size > 0 && new FileInfo(path).Length != info.Size) return false;
            using (SHA256 sha = SHA256.Create())
            using (FileStream s = File.OpenRead(path))
                return string.Equals(BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""), info.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Pobranie instalatora do pliku tymczasowego.
    internal class UpdateDownload
    {
        volatile bool cancelled;
        volatile WebRequest request;
        string part;
        public bool Corrupt;

        public string Run(UpdateInfo info, Action<long> progress)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.Url).LocalPath));
            part = path + ".part";
            try
            {
                request = WebRequest.Create(info.Url);
                long done = 0;
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(part))
                {
                    byte[] buffer = new byte[65536];
                    int read;
                    while (!cancelled && (info.Size <= 0 || done <= info.Size) && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        progress(done);
                    }
                }
                if (cancelled) throw new OperationCanceledException();
                if (info.Size > 0 && done != info.Size)
                {
                    Updater.Log("pobrano " + done + " B zamiast " + info.Size + " B");
                    Corrupt = true;
                    File.Delete(part);
                    return null;
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
                return path;
            }
            finally
            {
                if (File.Exists(part)) File.Delete(part);
            }
        }

        public void Cancel()
        {
            cancelled = true;
            WebRequest r = request;
            if (r != null) r.Abort();
        }
    }

    // Wynik kroku aktualizacji: sukces, blad albo zwykla informacja, ze szczegolami gdy sa.
    internal class ResultDialog : SmallDialog
    {
        public ResultDialog(bool ok, string message, string details, bool notice)
            : base(L.T("upd_title"), 460, string.IsNullOrEmpty(details) ? 150 : 250)
        {
            Label text = NewLabel(message, 20, 22, 420, 48);
            text.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            text.ForeColor = notice ? SettingsForm.Dark : ok ? Color.FromArgb(16, 124, 16) : Color.Firebrick;
            if (!string.IsNullOrEmpty(details)) NewReadOnlyBox(20, 76, 420, 110).Text = details;
            Button close = NewButton(L.T("close"), 330, ClientSize.Height - 50, 110, true);
            close.DialogResult = DialogResult.OK;
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
