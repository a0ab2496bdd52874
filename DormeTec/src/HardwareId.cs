/*
 * Derives a machine fingerprint and facts about the environment once per process, then caches
 * them. Compute, guarded by a lock and the done flag, reads the registry MachineGuid, the SMBIOS
 * UUID through WMI and the system volume serial, and hashes them with SHA-256. It also keeps an
 * SMBIOS-only hash, the raw UUID, and a dictionary describing the OS and session. Machine, Smbios,
 * SmbiosRaw and Env all call Compute, so the first call fixes every result, and only a fallback
 * passed to that first call can take effect.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DormeTec
{
    static class HardwareId
    {
        static readonly object Sync = new object();
        /// <summary>
        /// Placeholders that firmware reports instead of a real UUID. The entries are lowercase
        /// because IsJunk only receives values already passed through Norm.
        /// </summary>
        static readonly string[] Junk = {
            "ffffffff-ffff-ffff-ffff-ffffffffffff", "00000000-0000-0000-0000-000000000000",
            "to be filled by o.e.m.", "default string", "none", "n/a", "not specified", "system serial number"
        };
        static bool done;
        static string machine, smbios, smbiosRaw;
        static Dictionary<string, object> env;

        public static string Machine(string fallbackSmbios)
        {
            Compute(fallbackSmbios);
            return machine;
        }

        public static string Smbios { get { Compute(null); return smbios; } }
        public static string SmbiosRaw { get { Compute(null); return smbiosRaw; } }
        public static Dictionary<string, object> Env { get { Compute(null); return env; } }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformation(string root,
            StringBuilder volName, int volNameLen, out uint serial,
            out uint maxComp, out uint flags,
            StringBuilder fsName, int fsNameLen);

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int index);

        static string Norm(string s) { return (s ?? "").Trim().ToLowerInvariant(); }

        // 00000000- zdarza sie na maszynach bez wiarygodnego SMBIOS
        static bool IsJunk(string v)
        {
            if (string.IsNullOrEmpty(v) || Array.IndexOf(Junk, v) >= 0) return true;
            // With dashes removed, a value of any length made only of '0' or only of lowercase 'f'
            // also counts as junk.
            string s = v.Replace("-", "");
            return s.Length > 0 && (s.Trim('0') == "" || s.Trim('f') == "");
        }

        static string Sha256Hex(string s)
        {
            // Returns 64 lowercase hex characters of the SHA-256 of the string's UTF-8 bytes.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s)))
                    .Replace("-", "").ToLowerInvariant();
        }

        static string Registry64(string key, string name)
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same keys. A missing key, a missing value or any exception yields "".
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hive.OpenSubKey(key))
                    return k == null ? "" : Convert.ToString(k.GetValue(name));
            }
            catch { return ""; }
        }

        // Chwilowy blad WMI nie moze zmienic tozsamosci komputera.
        static string ReadSmbios(out bool failed)
        {
            failed = false;
            // Makes two attempts, each with a 5-second query timeout, pausing 300 ms after the
            // first exception. failed is set only when both attempts throw; a query that returns
            // no object yields "" with failed left false.
            for (int attempt = 0; attempt < 2; attempt++)
                try
                {
                    using (ManagementObjectSearcher q = new ManagementObjectSearcher(
                        "SELECT UUID FROM Win32_ComputerSystemProduct"))
                    {
                        q.Options.Timeout = TimeSpan.FromSeconds(5);
                        foreach (ManagementObject o in q.Get()) return Norm(Convert.ToString(o["UUID"]));
                    }
                    return "";
                }
                catch
                {
                    if (attempt == 0) System.Threading.Thread.Sleep(300);
                }
            failed = true;
            return "";
        }

        static string VolumeSerial()
        {
            string drive = Environment.GetEnvironmentVariable("SystemDrive");
            if (string.IsNullOrEmpty(drive)) drive = "C:";
            uint serial, comp, flags;
            // Queries the root of the system drive ("C:\" when SystemDrive is unset) and formats
            // the serial as eight lowercase hex digits, or returns "" if the call fails.
            return GetVolumeInformation(drive.TrimEnd('\\') + "\\", null, 0, out serial, out comp, out flags, null, 0)
                ? serial.ToString("x8") : "";
        }

        static int ProductType()
        {
            switch (Registry64("SYSTEM\\CurrentControlSet\\Control\\ProductOptions", "ProductType")
                .Trim().ToUpperInvariant())
            {
                // Maps the registry product type to Windows' numbers for workstation (1), domain
                // controller (2) and server (3); an empty or unknown value counts as a
                // workstation.
                case "LANMANNT": return 2; case "SERVERNT": return 3; default: return 1;
            }
        }

        // Windows 11 podaje w rejestrze nazwe 'Windows 10'; rozpoznaje sie go po buildzie 22000+
        static string OsName()
        {
            string product = Registry64("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName");
            if (product.Length == 0) return "Windows";
            // Example: ProductName "Windows 10 Pro" with build 22631 becomes "Windows 11 Pro", and
            // DisplayVersion is then appended. An unparsable build stays 0 and leaves the name as
            // it is.
            int build; int.TryParse(Registry64("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber"), out build);
            if (build >= 22000 && product.StartsWith("Windows 10"))
                product = "Windows 11" + product.Substring("Windows 10".Length);
            return (product + " " + Registry64("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion")).Trim();
        }

        static void Compute(string fallbackSmbios)
        {
            lock (Sync)
            {
                if (done) return;
                string machineGuid = Norm(Registry64("SOFTWARE\\Microsoft\\Cryptography", "MachineGuid"));
                bool wmiFailed;
                string sm = ReadSmbios(out wmiFailed);
                // The fallback replaces the WMI result only when both WMI attempts threw, not when
                // WMI returned an empty or placeholder UUID.
                if (wmiFailed && !string.IsNullOrEmpty(fallbackSmbios)) sm = Norm(fallbackSmbios);
                if (IsJunk(sm)) sm = "";
                smbiosRaw = sm;

                // Empty parts stay in the hashed string, so a machine with no usable UUID hashes
                // "v1|guid||serial". In that case the SMBIOS hash is null rather than a hash of
                // "v1|".
                machine = Sha256Hex("v1|" + machineGuid + "|" + sm + "|" + VolumeSerial());
                smbios = sm.Length == 0 ? null : Sha256Hex("v1|" + sm);
                // GetSystemMetrics(0x1000) is SM_REMOTESESSION, which is nonzero inside a Remote
                // Desktop session.
                env = new Dictionary<string, object>{
                    {"os", OsName()}, {"os_product_type", ProductType()},
                    {"is_remote_session", GetSystemMetrics(0x1000) != 0},
                    {"session_name", Environment.GetEnvironmentVariable("SESSIONNAME") ?? ""}
                };
                // done is set only after every field is assigned, so an exception thrown out of
                // Compute leaves it false and the next call computes again.
                done = true;
            }
        }
    }
}
