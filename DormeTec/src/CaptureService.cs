/*
 * Runs as a Windows service that accepts print data over TCP on loopback port 9177 and stores each
 * connection as one document in a per-user queue folder. OnStart opens the listener and starts a
 * background accept thread. It also queues two pool tasks that adjust the printer driver and call
 * Sessions.StartAgent. Each accepted client gets its own background thread running Receive, which
 * matches the client to the current spooler job, prepares the owner's folder with PrepareQueue,
 * streams the bytes to a .part file and renames that file once Extension has checked the content.
 * OnStop sets the volatile stopping flag before closing the listener, so the accept loop ends
 * without logging an error.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;

namespace DormeTec
{
    internal class CaptureService : ServiceBase
    {
        private TcpListener listener;
        /// <summary>
        /// Shared by all receive threads through Interlocked.Increment. Only its value modulo 1000
        /// goes into file names, so three digits separate files created in the same millisecond.
        /// </summary>
        private static int counter;
        /// <summary>
        /// Volatile so the accept thread sees the change that OnStop makes on the service control
        /// thread.
        /// </summary>
        private volatile bool stopping;

        public CaptureService()
        {
            ServiceName = "DormeTec";
            CanStop = true;
        }

        private static string LogFile
        {
            // Log path under Const.DataDir. The backslash in the relative part puts the log in a
            // logs subfolder.
            get { return Path.Combine(Const.DataDir, "logs\\service.log"); }
        }

        protected override void OnStart(string[] args)
        {
            // Bound to loopback only, so only processes on this machine can connect. One
            // connection carries one print job.
            listener = new TcpListener(System.Net.IPAddress.Loopback, 9177);
            listener.Server.ReceiveBufferSize = 8192;
            listener.Start();
            // Accepting runs on its own background thread so that OnStart can return to the
            // service controller.
            var thread = new Thread(AcceptLoop);
            thread.IsBackground = true;
            thread.Start();
            Util.Log(LogFile, "Usluga " + Ver.Text + " uruchomiona, port " + 9177);
            // Outline fonts and the PostScript defaults for all users, off the service thread too.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Paper.OutlineFonts(m => Util.Log(LogFile, m));
                // Paper 0 leaves the paper size unchanged and writes only the PostScript options.
                // The value true stores them as the default for all users. A failure here is only
                // logged.
                try { Paper.Apply(0, true); }
                catch (Exception ex) { Util.Log(LogFile, "Ustawienia drukarki: " + ex.Message); }
            });
            // Called with a null user at start. Receive calls the same method with the job's user
            // after each document.
            ThreadPool.QueueUserWorkItem(delegate { Sessions.StartAgent(null, m => Util.Log(LogFile, m)); });
        }

        protected override void OnStop()
        {
            // The flag must be set before Stop: stopping the listener makes the blocked
            // AcceptTcpClient throw, and AcceptLoop checks the flag so it exits without logging
            // that as an error.
            stopping = true;
            if (listener != null) listener.Stop();
            Util.Log(LogFile, "Usluga zatrzymana");
        }

        private void AcceptLoop()
        {
            while (!stopping)
            {
                try
                {
                    var client = listener.AcceptTcpClient();
                    // Each client is handled on its own background thread, so one slow sender does
                    // not hold up the next connection.
                    var thread = new Thread(delegate() { Receive(client); });
                    thread.IsBackground = true;
                    thread.Start();
                }
                catch (Exception ex)
                {
                    // Outside shutdown, a failed accept is logged and followed by a one-second
                    // pause, so a persistent error does not spin the loop.
                    if (!stopping) { Util.Log(LogFile, "Blad nasluchu: " + ex.Message); Thread.Sleep(1000); }
                }
            }
        }

        // Jeden wydruk = jedno polaczenie TCP. Odbior zapisuje najpierw do pliku
        // roboczego, nazwe (i rozszerzenie) dobieramy dopiero po zapisaniu pierwszych
        // bajtow, bo od tego zalezy czy to PDF czy RAW dla drukarki.
        private void Receive(TcpClient client)
        {
            string part = null;
            try
            {
                using (client)
                {
                    // Zlecenie moze pojawic sie w spoolerze chwile po polaczeniu -
                    // czekamy na nie do sekundy.
                    JobData job = null;
                    // Polls up to 10 times at 100 ms. If no job appears, the data is still
                    // received, but with no user, job id 0 and the document name wydruk.
                    for (int i = 0; i < 10 && job == null; i++)
                    {
                        job = Spooler.CurrentJob("Print-to-PDF-RemoteAdmin.pl");
                        if (job == null) Thread.Sleep(100);
                    }
                    // An empty user name is treated as unknown, which sends the file to the shared
                    // _wspolne folder.
                    var user = job != null && !string.IsNullOrEmpty(job.User) ? job.User : null;
                    var queue = PrepareQueue(user);
                    // The name joins a millisecond timestamp and a three-digit counter, then the
                    // job id and a sanitized document name, separated by double underscores.
                    // Counter 1001, for example, contributes 001.
                    var name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" +
                        (Interlocked.Increment(ref counter) % 1000).ToString("000") + "__" +
                        (job == null ? 0 : job.Id) + "__" + Util.SafeName(job == null ? "wydruk" : Names.FromPath(job.Document), 100);
                    part = Path.Combine(queue, name + ".part");
                    long size = 0;
                    var stream = client.GetStream();
                    // Ten minutes. A longer silence makes Read throw, and the catch below removes
                    // the partial file.
                    stream.ReadTimeout = 600000;
                    // CreateNew throws if a file with this name already exists instead of
                    // overwriting it.
                    using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write))
                    {
                        var buffer = new byte[65536];
                        int read;
                        // Reads until the sender closes its side and Read returns 0. The job
                        // carries no length header.
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            size += read;
                        }
                    }
                    // A connection that sent nothing leaves no file behind and starts no agent.
                    if (size == 0) { File.Delete(part); return; }

                    // The extension is chosen only after the whole file is written, from its first
                    // bytes.
                    var final = Path.Combine(queue, name + Extension(part));
                    File.Move(part, final);
                    Util.Log(LogFile, "Odebrano " + size + " B, uzytkownik=" + (user ?? "?") +
                        ", plik=" + Path.GetFileName(final));
                    // Called only after the rename, once the finished file carries its final name.
                    Sessions.StartAgent(user, m => Util.Log(LogFile, m));
                }
            }
            catch (Exception ex)
            {
                Util.Log(LogFile, "Blad odbioru: " + ex.Message);
                // Cleanup after any failure. Errors while deleting are ignored so the handler
                // itself cannot throw.
                try { if (part != null && File.Exists(part)) File.Delete(part); } catch (Exception) { }
            }
        }

        // Odebrane dane sa zapisywane w pliku roboczym o nazwie identyfikatora,
        // jego rozszerzenie odtwarzamy dopiero po rozpoznaniu zawartosci.
        private static string Extension(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var head = new byte[4096];
                var read = stream.Read(head, 0, head.Length);
                var text = PdfFile.Latin1.GetString(head, 0, read);
                // Only the first 4096 bytes at most are examined, decoded with PdfFile.Latin1.
                // %PDF must open the file, while %!PS may appear anywhere in that head, so a
                // header placed before it still gives .ps. Anything else becomes .prn.
                if (text.StartsWith("%PDF")) return ".pdf";
                return text.Contains("%!PS") ? ".ps" : ".prn";
            }
        }

        // Kazdy uzytkownik ma wlasny podkatalog na wydruki, do ktorego ma dostep.
        // Bez rozpoznanego konta dostep dostaje grupa Uzytkownicy; SYSTEM
        // i Administratorzy maja pelna kontrole.
        private static string PrepareQueue(string user)
        {
            // Known users get a lowercased sanitized folder name, so account names differing only
            // in letter case share one folder.
            var owner = user == null ? "_wspolne" : Util.SafeName(user, 100).ToLowerInvariant();
            var dir = Path.Combine(Const.QueueDir, owner);
            Directory.CreateDirectory(dir);
            // Starts as the built-in Users group. It is replaced by the user's SID only if the
            // account name translates, so an unresolved name leaves the group with Modify on that
            // folder.
            System.Security.Principal.IdentityReference who =
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            if (user != null)
                try
                {
                    who = new System.Security.Principal.NTAccount(user).Translate(
                        typeof(System.Security.Principal.SecurityIdentifier));
                }
                catch (Exception ex)
                {
                    Util.Log(LogFile, "Nie rozpoznano konta " + user + ": " + ex.Message);
                }
            try
            {
                // The ACL is rebuilt on every call, so the folder is reset to these three rules
                // each time a document arrives.
                var security = new System.Security.AccessControl.DirectorySecurity();
                // Turns off inheritance from the parent and drops inherited rules, leaving only
                // the rules added here.
                security.SetAccessRuleProtection(true, false);
                Allow(security, new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl);
                Allow(security, new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl);
                Allow(security, who, System.Security.AccessControl.FileSystemRights.Modify);
                Directory.SetAccessControl(dir, security);
            }
            catch (Exception ex) { Util.Log(LogFile, "Uprawnienia kolejki: " + ex.Message); }
            // The folder path is returned even when setting permissions failed.
            return dir;
        }

        private static void Allow(System.Security.AccessControl.DirectorySecurity sec,
            System.Security.Principal.IdentityReference who,
            System.Security.AccessControl.FileSystemRights rights)
        {
            // Each rule applies to the folder and, through both inheritance flags, to its
            // subfolders and files.
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                who, rights,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }
    }
}
