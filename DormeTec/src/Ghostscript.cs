using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DormeTec
{
    internal static class Ghostscript
    {
        /// <summary>
        /// In each folder the 64-bit console build is tried before the 32-bit one.
        /// </summary>
        static readonly string[] Programs = { "gswin64c.exe", "gswin32c.exe" };

        // Sciezka gswin64c.exe / gswin32c.exe albo null: obok programu, z rejestru, z Program Files\gs, z PATH.
        public static string Find()
        {
            string found = In(Path.GetDirectoryName(Assembly()));
            if (found != null) return found;
            // Any registry error is swallowed, so the search falls through to Program Files and
            // PATH.
            try
            {
                using (RegistryKey gs = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GPL Ghostscript"))
                    if (gs != null)
                        foreach (string version in gs.GetSubKeyNames())
                            using (RegistryKey k = gs.OpenSubKey(version))
                            {
                                // GS_DLL gives that version's bin folder. The first version whose
                                // folder holds an executable wins.
                                string dll = k == null ? null : k.GetValue("GS_DLL") as string;
                                if (!string.IsNullOrEmpty(dll) && (found = In(Path.GetDirectoryName(dll))) != null) return found;
                            }
            }
            catch (Exception) { }
            foreach (string root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)") })
            {
                string gs = string.IsNullOrEmpty(root) ? null : Path.Combine(root, "gs");
                if (gs == null || !Directory.Exists(gs)) continue;
                foreach (string version in Directory.GetDirectories(gs))
                    if ((found = In(Path.Combine(version, "bin"))) != null) return found;
            }
            // Empty PATH entries are skipped.
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir.Length > 0 && (found = In(dir)) != null) return found;
            return null;
        }

        static string Assembly() { return System.Reflection.Assembly.GetExecutingAssembly().Location; }

        static string In(string dir)
        {
            foreach (string name in Programs)
            {
                string path = Path.Combine(dir, name);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        // Zwraca wyjscie programu; blad konczy sie wyjatkiem z tym wyjsciem.
        public static string Run(string arguments)
        {
            string exe = Find();
            if (exe == null) throw new InvalidOperationException(L.T("gs_missing"));
            ProcessStartInfo start = new ProcessStartInfo(exe, arguments);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            StringBuilder output = new StringBuilder();
            using (Process gs = new Process())
            {
                gs.StartInfo = start;
                // Both streams feed one buffer under a lock, because the two events arrive on
                // different threads. Reading both asynchronously keeps a full pipe from stalling
                // the process.
                DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                gs.OutputDataReceived += collect;
                gs.ErrorDataReceived += collect;
                gs.Start();
                gs.BeginOutputReadLine();
                gs.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the redirected output to be read to
                // the end, so the collected text is complete.
                gs.WaitForExit();
                // A non-zero exit code throws, with the whole collected output in the message.
                if (gs.ExitCode != 0) throw new InvalidOperationException("Ghostscript (" + gs.ExitCode + "): " + output);
                return output.ToString();
            }
        }
    }
}
