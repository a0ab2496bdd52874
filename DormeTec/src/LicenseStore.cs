/*
 * Persists licensing data in three files: the signed token as plain text, the license key
 * encrypted with DPAPI in machine scope and stored as base64, and a JSON state file mapped to and
 * from LicenseData. Reads retry briefly on I/O conflicts and fall back to null or defaults. Writes
 * go through WriteAtomic, which writes a per-process temp file and then swaps it into place.
 * Failures are logged through License.Log rather than passed to callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Web.Script.Serialization;

namespace DormeTec
{
    /// <summary>
    /// In-memory form of the state file. A fresh instance has Kind "none", empty strings, null
    /// dates and zero counts, and this is what Read returns when the file is missing or unreadable.
    /// </summary>
    class LicenseData
    {
        public string Kind = "none", BlockReason = "", Smbios = "", Type = "", LastEndpoint = "";
        public bool TrialUsed;
        public DateTime? HighWater, LastOkCheck, LastTry, NextCheckAt, ExpiresAt;
        public double ServerOffset;
        public int Seats, SeatsUsed;
    }

    static class LicenseStore
    {
        /// <summary>
        /// Only string values are parsed; the JSON null that Iso writes for an absent date, or any
        /// non-string value, gives null. A parsed result is marked as UTC.
        /// </summary>
        static DateTime? ParseDate(Dictionary<string, object> o, string key)
        {
            object v;
            DateTime d;
            return o.TryGetValue(key, out v) && v is string &&
                DateTime.TryParse((string)v, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
                ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : (DateTime?)null;
        }

        static string Iso(DateTime? d)
        {
            // Fractions of a second are dropped, and the trailing Z marks the value as UTC, which
            // ParseDate reads back.
            return d == null ? null : d.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        static string ReadText(string path)
        {
            // Makes up to three attempts, 200 ms apart, while the file is locked or busy; a
            // missing file or denied access returns null at once. Sharing ReadWrite and Delete
            // lets the read go ahead while another process writes or replaces the file.
            for (int a = 0; a < 3; a++)
                try
                {
                    if (!File.Exists(path)) return null;
                    using (FileStream x = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader r = new StreamReader(x, Encoding.UTF8))
                        return r.ReadToEnd();
                }
                catch (IOException) { Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { return null; }
            return null;
        }

        // Rownolegly wydruk nie moze sie nawzajem zepsuc ani zostawic
        // polowicznego pliku po awarii (brak miejsca w drodze miedzy
        // utworzeniem a zastapieniem).
        static void WriteAtomic(string target, string content)
        {
            // The temp name includes the process ID, so two processes never write the same temp
            // file.
            string tmp = target + "." + Process.GetCurrentProcess().Id + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(tmp, content, new UTF8Encoding(false));
                for (int a = 0; a < 3; a++)
                    try
                    {
                        // If another process creates the target between the existence check and
                        // Move, Move throws an IOException and the retry goes through Replace
                        // instead. After three failed attempts the failure is logged, and the
                        // finally block removes the temp file.
                        if (File.Exists(target)) File.Replace(tmp, target, null);
                        else File.Move(tmp, target);
                        return;
                    }
                    catch (IOException) { Thread.Sleep(200); }
                License.Log("zapis pliku nie powiodl sie: " + Path.GetFileName(target));
            }
            catch (Exception ex) { License.Log("zapis " + Path.GetFileName(target) + ": " + ex.Message); }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        static void Delete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception ex) { License.Log("usuwanie " + Path.GetFileName(file) + ": " + ex.Message); }
        }

        public static string ReadToken()
        {
            string t = ReadText(LicenseOptions.TokenFile);
            // Surrounding whitespace is trimmed; a missing file gives null and an empty file gives
            // "".
            return t == null ? null : t.Trim();
        }

        public static void WriteToken(string token) { WriteAtomic(LicenseOptions.TokenFile, token ?? ""); }
        public static void DeleteToken() { Delete(LicenseOptions.TokenFile); }

        public static string ReadKey()
        {
            try
            {
                string raw = ReadText(LicenseOptions.KeyFile);
                if (string.IsNullOrEmpty(raw)) return null;
                // DataProtectionScope.LocalMachine ties the stored key to this computer rather
                // than to one user. A missing file, bad base64 or failed decryption returns null
                // and logs only the exception type.
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(raw.Trim()), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) { License.Log("odczyt klucza: " + ex.GetType().Name); return null; }
        }

        public static void WriteKey(string key)
        {
            // The key is encrypted in machine scope and stored as base64; failures are logged by
            // exception type and not rethrown.
            try { WriteAtomic(LicenseOptions.KeyFile, Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.LocalMachine))); }
            catch (Exception ex) { License.Log("zapis klucza: " + ex.GetType().Name); }
        }

        public static void DeleteKey() { Delete(LicenseOptions.KeyFile); }

        public static LicenseData Read()
        {
            LicenseData d = new LicenseData();
            try
            {
                string raw = ReadText(LicenseOptions.StateFile);
                if (string.IsNullOrEmpty(raw)) return d;
                // JSON that is not an object, such as an array, leaves every default in place.
                Dictionary<string, object> o = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
                if (o == null) return d;
                d.Kind = Json.Str(o, "kind");
                if (d.Kind.Length == 0) d.Kind = "none";
                object used;
                // When trial_used is absent or not a boolean, it is inferred from Kind being
                // "trial".
                d.TrialUsed = o.TryGetValue("trial_used", out used) && used is bool ? (bool)used : d.Kind == "trial";
                d.BlockReason = Json.Str(o, "block_reason");
                d.HighWater = ParseDate(o, "high_water");
                d.LastOkCheck = ParseDate(o, "last_ok_check");
                d.LastTry = ParseDate(o, "last_try");
                d.NextCheckAt = ParseDate(o, "next_check_at");
                d.ExpiresAt = ParseDate(o, "expires_at");
                // A server_offset that cannot be converted throws here; the catch below logs it
                // and returns d with only the fields read before it.
                if (o.TryGetValue("server_offset", out used) && used != null)
                    d.ServerOffset = Convert.ToDouble(used, CultureInfo.InvariantCulture);
                d.Smbios = Json.Str(o, "smbios");
                d.Seats = Json.Int(o, "seats", 0);
                d.SeatsUsed = Json.Int(o, "seats_used", 0);
                d.Type = Json.Str(o, "type");
                d.LastEndpoint = Json.Str(o, "endpoint_last");
            }
            catch (Exception ex) { License.Log("odczyt stanu: " + ex.Message); }
            return d;
        }

        public static void Write(LicenseData s)
        {
            // Null dates are written as JSON null, and the offset is rounded to one decimal, so
            // 12.34 is stored and read back as 12.3.
            Dictionary<string, object> o = new Dictionary<string, object>{
                {"kind", s.Kind}, {"trial_used", s.TrialUsed}, {"block_reason", s.BlockReason},
                {"high_water", Iso(s.HighWater)}, {"last_ok_check", Iso(s.LastOkCheck)}, {"last_try", Iso(s.LastTry)},
                {"next_check_at", Iso(s.NextCheckAt)}, {"expires_at", Iso(s.ExpiresAt)},
                {"server_offset", Math.Round(s.ServerOffset, 1)}, {"smbios", s.Smbios},
                {"seats", s.Seats}, {"seats_used", s.SeatsUsed}, {"type", s.Type},
                {"endpoint_last", s.LastEndpoint}
            };
            WriteAtomic(LicenseOptions.StateFile, new JavaScriptSerializer().Serialize(o));
        }
    }
}
