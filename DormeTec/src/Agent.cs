/*
 * Watches per-user and shared queue folders for print jobs dropped as .pdf, .ps or .prn files,
 * names them from patterns and saves them into a target folder, with a tray icon for settings and
 * notices. Sessions.StartAgent starts this executable with "--agent" in user sessions under each
 * session user's token. AgentContext builds the tray menu on the UI thread and then starts a
 * background thread that polls the queue every 700 ms. Each poll waits for a complete batch,
 * converts PostScript to PDF, builds a Plan per file, optionally asks for a folder, then delivers
 * and deletes the files. The plans, done and details dictionaries, keyed by full queue path, carry
 * state between polls, and dialogs and balloons reach the UI thread through a hidden control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DormeTec {
  static class Sessions {
    /// <summary>
    /// Mirrors one element of the array WTSEnumerateSessions returns; its marshalled size is the
    /// stride used to walk that array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct WTS_SESSION_INFO { public int SessionId; public IntPtr pWinStationName; public int State; }
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)] static extern bool WTSQuerySessionInformation(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(int session, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string directory, ref STARTUPINFO startup, out PROCESS_INFORMATION process);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO {
      public int cb; public IntPtr lpReserved; public IntPtr lpDesktop; public IntPtr lpTitle; public int dwX; public int dwY;
      public int dwXSize; public int dwYSize; public int dwXCountChars; public int dwYCountChars; public int dwFillAttribute; public int dwFlags;
      public short wShowWindow; public short cbReserved2; public IntPtr lpReserved2; public IntPtr hStdInput; public IntPtr hStdOutput; public IntPtr hStdError;
    }
    [StructLayout(LayoutKind.Sequential)] struct PROCESS_INFORMATION { public IntPtr hProcess; public IntPtr hThread; public int dwProcessId; public int dwThreadId; }
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Walks the sessions of the local server (IntPtr.Zero) and launches the agent in each one
    /// other than 0 that has a non-empty user name; a null user selects all such sessions,
    /// otherwise the name must match case-insensitively. Failures are logged, never thrown.
    /// </summary>
    public static void StartAgent(string user, Action<string> log) {
      IntPtr list; int count;
      try {
        if(!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out list, out count)) { log("Nie mozna odczytac listy sesji: " + Marshal.GetLastWin32Error()); return; }
        try {
          int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
          for(int i = 0; i < count; i++) {
            // Entries are contiguous, so element i starts at list + i * size; on 64-bit the struct
            // is 24 bytes with padding, so the third entry starts 48 bytes in.
            WTS_SESSION_INFO info = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
            // Session 0 hosts services and has no interactive desktop, so it is never a target.
            if(info.SessionId == 0) continue;
            string owner = UserOf(info.SessionId);
            if(string.IsNullOrEmpty(owner)) continue;
            if(user != null && !string.Equals(owner, user, StringComparison.OrdinalIgnoreCase)) continue;
            Launch(info.SessionId, log);
          }
        } finally { WTSFreeMemory(list); }
      } catch(Exception ex) { log("Start programu w sesji: " + ex.Message); }
    }
    /// <summary>
    /// Returns the session's user name (info class 5) copied into a managed string, or null when
    /// the query fails; the native buffer is freed after the copy.
    /// </summary>
    static string UserOf(int session) {
      IntPtr buffer; int bytes;
      const int WTSUserName = 5;
      if(!WTSQuerySessionInformation(IntPtr.Zero, session, WTSUserName, out buffer, out bytes)) return null;
      try { return Marshal.PtrToStringUni(buffer); }
      finally { WTSFreeMemory(buffer); }
    }
    /// <summary>
    /// Starts this executable with --agent as the session's user on the interactive desktop, with
    /// that user's environment when it can be built. The token, environment block and desktop
    /// string are released in finally on every path; on success the child's handles are closed at
    /// once since nothing waits on it.
    /// </summary>
    static void Launch(int session, Action<string> log) {
      const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
      IntPtr token, environment = IntPtr.Zero;
      // WTSQueryUserToken needs the caller to hold the TCB privilege, as a LocalSystem service
      // does; otherwise the error code is logged and the session skipped.
      if(!WTSQueryUserToken(session, out token)) { log("Brak tokenu sesji " + session + ": " + Marshal.GetLastWin32Error()); return; }
      // Allocated before the try so the finally always frees it; lpDesktop must point at unmanaged
      // memory that lives until CreateProcessAsUser returns.
      IntPtr desktop = Marshal.StringToHGlobalUni(@"winsta0\default");
      try {
        // If the user's environment cannot be built, a null block is passed and the child inherits
        // this process's environment instead of the launch failing.
        if(!CreateEnvironmentBlock(out environment, token, false)) environment = IntPtr.Zero;
        string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
        STARTUPINFO startup = new STARTUPINFO();
        startup.cb = Marshal.SizeOf(typeof(STARTUPINFO));
        startup.lpDesktop = desktop;
        PROCESS_INFORMATION process;
        // CreateEnvironmentBlock yields a Unicode block, so CREATE_UNICODE_ENVIRONMENT is set only
        // when such a block is passed.
        uint flags = environment == IntPtr.Zero ? 0 : CREATE_UNICODE_ENVIRONMENT;
        // The quoted exe path is repeated as the first argument so paths with spaces parse; the
        // working directory is the exe's folder.
        if(!CreateProcessAsUser(token, exe, "\"" + exe + "\" --agent", IntPtr.Zero, IntPtr.Zero, false, flags, environment, Path.GetDirectoryName(exe), ref startup, out process)) {
          log("Nie mozna uruchomic programu w sesji " + session + ": " + Marshal.GetLastWin32Error());
          return;
        }
        CloseHandle(process.hThread); CloseHandle(process.hProcess);
      } finally {
        if(environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
        Marshal.FreeHGlobal(desktop);
        CloseHandle(token);
      }
    }
  }

  /// <summary>
  /// Per-file result of MakePlans: the naming pattern, the values it is filled from, the bold level
  /// and the target folder, which stays null unless AskFolder sets it, and Deliver then uses the
  /// settings folder.
  /// </summary>
  class Plan {
    public string Pattern;
    public NameContext Context;
    public int Bold;
    public string Folder;
  }

  class AgentContext : ApplicationContext {
    static public string LogFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"PRINT-PDF-RemoteAdmin.pl\agent.log"); } }
    /// <summary>
    /// Marks delivered files; because a file is marked before its queue copy is deleted, a failed
    /// delete makes the next poll retry only the delete rather than save a second copy.
    /// </summary>
    readonly Dictionary<string, bool> done = new Dictionary<string, bool>();
    /// <summary>
    /// Plan per queued file; a file with neither a plan nor a done mark counts as fresh on the next
    /// poll.
    /// </summary>
    readonly Dictionary<string, Plan> plans = new Dictionary<string, Plan>();
    /// <summary>
    /// Title and author read from PostScript sources, stored under the converted PDF's path so
    /// MakePlans finds them.
    /// </summary>
    readonly Dictionary<string, string[]> details = new Dictionary<string, string[]>();
    /// <summary>
    /// Folder picked in the last save dialog, offered first next time; it lives only as long as
    /// this process.
    /// </summary>
    string lastChosen;
    readonly NotifyIcon icon;
    readonly Control ui;
    SettingsForm settingsForm;

    public AgentContext() {
      // Reading Handle forces the hidden control's window to exist on this thread, so Invoke and
      // BeginInvoke from the worker thread can marshal onto it.
      ui = new Control(); ui.CreateControl(); IntPtr keepHandle = ui.Handle;
      ContextMenuStrip menu = new ContextMenuStrip();
      ToolStripItem version = menu.Items.Add("..."); version.Enabled = false;
      ToolStripItem settings = menu.Items.Add("...", null, delegate { ShowSettings(); });
      ToolStripItem open = menu.Items.Add("...", null, delegate { OpenFolder(); });
      ToolStripItem log = menu.Items.Add("...", null, delegate { OpenLog(); });
      menu.Items.Add(new ToolStripSeparator());
      ToolStripItem exit = menu.Items.Add("...", null, delegate { icon.Visible = false; ExitThread(); });
      // Fills the menu texts in the current language; run once now and again each time the menu
      // opens.
      MethodInvoker translate = delegate {
        version.Text = L.T("version", Ver.Text);
        settings.Text = L.T("settings_menu");
        open.Text = L.T("open_folder");
        log.Text = L.T("open_log_menu");
        exit.Text = L.T("exit");
      };
      translate();
      menu.Opening += delegate {
        // With no live settings form the saved language is re-applied before opening; while the
        // form is open the language it has set is left alone.
        if(settingsForm == null || settingsForm.IsDisposed) L.Use(Settings.Load().Language);
        translate();
      };
      icon = new NotifyIcon();
      icon.Icon = Branding.AppIcon(SystemInformation.SmallIconSize.Width, SystemInformation.SmallIconSize.Height);
      icon.Text = "PRINT-PDF-RemoteAdmin.pl " + Ver.Text;
      icon.ContextMenuStrip = menu;
      icon.DoubleClick += delegate { ShowSettings(); };
      icon.Visible = true;
      Util.Log(LogFile, "Program " + Ver.Text + " uruchomiony, folder=" + Settings.Load().Folder);
      Presets.Create(Settings.Load().Folder, false);
      License.Start();
      // The worker is a background thread, so it does not keep the process alive after ExitThread.
      Thread worker = new Thread(new ThreadStart(Work)); worker.IsBackground = true; worker.Start();
    }

    void ShowSettings() {
      // Keeps a single settings form, recreating it only after it was disposed.
      if(settingsForm == null || settingsForm.IsDisposed) settingsForm = new SettingsForm();
      settingsForm.Show(); settingsForm.Activate();
    }

    void OpenFolder() {
      try { Process.Start("explorer.exe", "\"" + Names.ExistingFolder(Settings.Load().Folder) + "\""); }
      catch(Exception ex) { MessageBox.Show(ex.Message, "PRINT-PDF-RemoteAdmin.pl"); }
    }

    void OpenLog() {
      if(File.Exists(LogFile)) Process.Start("notepad.exe", "\"" + LogFile + "\"");
      else MessageBox.Show(L.T("log_empty"), "PRINT-PDF-RemoteAdmin.pl");
    }

    /// <summary>
    /// Callable from the worker thread: BeginInvoke posts the balloon to the UI thread and returns
    /// without waiting.
    /// </summary>
    void Balloon(string text, ToolTipIcon kind) {
      ui.BeginInvoke((MethodInvoker)delegate { icon.ShowBalloonTip(4000, "PRINT-PDF-RemoteAdmin.pl", text, kind); });
    }

    /// <summary>
    /// First writes a default user settings file if none exists and applies the paper size, each
    /// step logged and skipped on failure. Then polls forever; an exception from one poll is
    /// reported and the next poll starts again from the files still on disk.
    /// </summary>
    void Work() {
      try { if(!File.Exists(Settings.UserFile)) Settings.Load().Save(); } catch(Exception ex) { Util.Log(LogFile, "Zapis ustawien: " + ex.Message); }
      try { Paper.Apply(Settings.Load().PaperSize, false); } catch(Exception ex) { Util.Log(LogFile, "Ustawienia drukarki: " + ex.Message); }
      while(true) {
        try { ProcessQueue(); } catch(Exception ex) { ReportError(ex.Message); }
        Thread.Sleep(700);
      }
    }

    DateTime lastError = DateTime.MinValue;
    /// <summary>
    /// Throttled to one log line and balloon per 60 seconds, so an error repeating every 700 ms is
    /// reported about once a minute; lastError starts at MinValue so the first error always shows.
    /// </summary>
    void ReportError(string message) {
      if((DateTime.Now - lastError).TotalSeconds < 60) return;
      lastError = DateTime.Now;
      Util.Log(LogFile, "BLAD: " + message);
      Balloon(L.T("save_error", message), ToolTipIcon.Warning);
    }

    void ProcessQueue() {
      List<string> files = new List<string>();
      bool receiving = false;
      // The user's own queue folder name is the login name passed through Util.SafeName and
      // lower-cased.
      string mine = Util.SafeName(Environment.UserName, 100).ToLowerInvariant();
      string[] folders = { mine, "_wspolne" };
      foreach(string folderName in folders) {
        string dir = Path.Combine(Const.QueueDir, folderName);
        if(!Directory.Exists(dir)) continue;
        try {
          foreach(string file in Directory.GetFiles(dir)) {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if(ext == ".pdf" || ext == ".ps" || ext == ".prn") files.Add(file);
            else if(ext == ".part") { if((DateTime.Now - File.GetCreationTime(file)).TotalMinutes < 10) receiving = true; }
          }
        } catch(UnauthorizedAccessException) { }
      }
      if(files.Count == 0) return;
      // Sorting by path gives a stable order, so Number and <id> follow the file names.
      files.Sort(StringComparer.OrdinalIgnoreCase);

      Settings s = Settings.Load();
      if(settingsForm == null || settingsForm.IsDisposed) L.Use(s.Language);
      List<string> fresh = files.FindAll(delegate(string f) { return !plans.ContainsKey(f) && !done.ContainsKey(f); });
      // While fresh files are not ready the whole poll returns, so earlier planned files wait as
      // well.
      if(fresh.Count > 0 && !BatchReady(fresh, receiving, s)) return;
      // Each fresh .ps is replaced by its PDF in both lists; if conversion fails ToPdf returns the
      // .ps path and that file is delivered unconverted.
      for(int i = 0; i < fresh.Count; i++) if(fresh[i].EndsWith(".ps", StringComparison.OrdinalIgnoreCase)) { string pdf = ToPdf(fresh[i]); files[files.IndexOf(fresh[i])] = pdf; fresh[i] = pdf; }
      MakePlans(fresh, s);

      // With AutoSave off the user picks one folder for the whole fresh batch. Cancelling deletes
      // and forgets those queue files and saves NextId back to the value loaded before MakePlans,
      // returning any ids it reserved.
      if(!s.AutoSave && fresh.Count > 0 && !AskFolder(fresh, s)) {
        foreach(string f in fresh) { File.Delete(f); plans.Remove(f); details.Remove(f); files.Remove(f); Util.Log(LogFile, "Anulowano zapis: " + Path.GetFileName(f)); }
        Settings.SaveNextId(s.NextId);
      }

      int saved = 0; string first = null;
      foreach(string file in files) {
        if(!done.ContainsKey(file)) {
          int count;
          // first ends up holding the path of the last file saved in this poll, used in the
          // single-file balloon.
          first = Deliver(file, plans[file].Folder ?? s.Folder, plans[file], out count);
          saved += count; done[file] = true;
          Util.Log(LogFile, "Zapisano: " + first);
        }
        File.Delete(file); done.Remove(file); plans.Remove(file); details.Remove(file);
      }
      // One balloon per poll: the saved file name when exactly one file was written, otherwise the
      // count, which includes split pages.
      if(s.Notify && saved > 0)
        Balloon(saved == 1 ? L.T("saved_one", Path.GetFileName(first)) : L.T("saved_many", saved), ToolTipIcon.Info);
    }

    /// <summary>
    /// Converts through a .tmp file, renames it to .pdf, carries over the source's creation time
    /// (later used for ctx.When) and deletes the source; title and author are read first because
    /// the source is gone afterwards. On failure the temp file is removed, a balloon shown and the
    /// original path returned; a missing Ghostscript throws instead, aborting the poll.
    /// </summary>
    string ToPdf(string source) {
      if(Ghostscript.Find() == null) throw new InvalidOperationException(L.T("gs_missing"));
      string pdf = Path.ChangeExtension(source, ".pdf"), tmp = Path.ChangeExtension(source, ".tmp");
      try {
        string[] info = ReadDetails(source);
        GsPdf.Convert(source, tmp);
        DateTime created = File.GetCreationTime(source);
        File.Move(tmp, pdf);
        File.SetCreationTime(pdf, created);
        File.Delete(source);
        details[pdf] = info;
        Util.Log(LogFile, "PDF " + new FileInfo(pdf).Length + " B: " + Path.GetFileName(pdf));
        return pdf;
      } catch(Exception ex) {
        if(File.Exists(tmp)) File.Delete(tmp);
        Util.Log(LogFile, "Blad konwersji do PDF: " + ex.Message);
        Balloon(L.T("pdf_failed"), ToolTipIcon.Error);
        return source;
      }
    }

    /// <summary>
    /// Any file written over 5 minutes ago forces processing. Otherwise it waits while a transfer
    /// is active or the newest file is younger than BatchWait seconds, then while the spooler still
    /// holds an unfinished job for this user. With BatchWait 3, a newest write 2 s ago gives false;
    /// 4 s ago with no pending job gives true.
    /// </summary>
    static bool BatchReady(List<string> files, bool receiving, Settings s) {
      DateTime latest = DateTime.MinValue, earliest = DateTime.MaxValue;
      foreach(string f in files) {
        DateTime w = File.GetLastWriteTime(f);
        if(w > latest) latest = w;
        if(w < earliest) earliest = w;
      }
      if((DateTime.Now - earliest).TotalMinutes > 5) return true;
      if(receiving || (DateTime.Now - latest).TotalSeconds < s.BatchWait) return false;
      return !Spooler.HasPending("Print-to-PDF-RemoteAdmin.pl", Environment.UserName);
    }

    /// <summary>
    /// Shows the proposed names (pattern plus extension) in a modal dialog on the UI thread; Invoke
    /// blocks the worker until it closes. On OK every file's plan gets the chosen folder, which is
    /// also remembered; on cancel it returns false.
    /// </summary>
    bool AskFolder(List<string> files, Settings s) {
      List<string> names = new List<string>();
      foreach(string f in files) { Plan p = plans[f]; names.Add(Names.Build(p.Pattern, p.Context) + Path.GetExtension(f).ToLowerInvariant()); }
      string chosen = null;
      ui.Invoke((MethodInvoker)delegate {
        using(SaveDialog dlg = new SaveDialog(lastChosen ?? s.Folder, names, plans[files[0]].Context)) {
          if(dlg.ShowDialog() == DialogResult.OK) chosen = dlg.Folder;
        }
      });
      if(chosen == null) return false;
      lastChosen = chosen;
      foreach(string f in files) plans[f].Folder = chosen;
      return true;
    }

    /// <summary>
    /// Reads the %%Title and %%For comments from the first 16 KB, decoded with the system ANSI code
    /// page, into [title, author]; missing or empty values stay null, and errors are logged.
    /// Enclosing parentheses are dropped, so "%%Title: (Report.doc)" gives Report.doc.
    /// </summary>
    static string[] ReadDetails(string source) {
      string[] result = new string[2];
      try {
        byte[] head = new byte[16384];
        int read;
        using(FileStream fs = File.OpenRead(source)) read = fs.Read(head, 0, head.Length);
        string text = System.Text.Encoding.Default.GetString(head, 0, read);
        string[] keys = { "Title", "For" };
        for(int i = 0; i < keys.Length; i++) {
          Match m = Regex.Match(text, @"^%%" + keys[i] + @":[ \t]*([^\r\n]*)", RegexOptions.Multiline);
          if(!m.Success) continue;
          string value = m.Groups[1].Value.Trim();
          if(value.Length > 1 && value[0] == '(' && value[value.Length - 1] == ')') value = value.Substring(1, value.Length - 2);
          if(value.Length > 0) result[i] = value;
        }
      } catch(Exception ex) { Util.Log(LogFile, "Opis dokumentu: " + ex.Message); }
      return result;
    }

    /// <summary>
    /// Queue names split on "__" into at most three parts; with three, the middle is the job id and
    /// the rest the document, so a__12__Invoice gives JobId 12 and Document Invoice. Otherwise
    /// JobId is 0 and the document is the text before the first "__", or the whole name.
    /// </summary>
    void MakePlans(List<string> files, Settings s) {
      int id = s.NextId;
      for(int i = 0; i < files.Count; i++) {
        Plan plan = new Plan();
        plan.Pattern = files.Count == 1 ? s.NameSingle : s.NameMulti;
        plan.Bold = s.Bold;

        bool isPdf = files[i].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        NameContext ctx = new NameContext();
        string[] parts = Path.GetFileNameWithoutExtension(files[i]).Split(new string[] { "__" }, 3, StringSplitOptions.None);
        ctx.JobId = parts.Length == 3 ? parts[1] : "0";
        ctx.Document = parts.Length == 3 ? parts[2] : parts[0];
        string[] info;
        if(details.TryGetValue(files[i], out info)) { ctx.Title = info[0]; ctx.Author = info[1]; }
        ctx.When = File.GetCreationTime(files[i]);
        ctx.Number = i + 1;
        ctx.Id = id;

        // When content search finds text in a PDF, the pattern switches to ContentName and the
        // found text and search term go into the context.
        if(s.UseMrn && isPdf) {
          string term;
          string found = FindContent(files[i], s, out term);
          if(found != null) { ctx.Found = found; ctx.Search = term; plan.Pattern = s.ContentName; }
        }
        // Tokens are looked for in the folder and name patterns together, since both are filled
        // from the same context; pages are counted only when a page token appears.
        string scan = s.Folder + plan.Pattern;
        if(isPdf && (Names.Uses(scan, "<pagecount>") || Names.Uses(scan, "<pageno>")))
          ctx.PageCount = CountPages(files[i]);
        // The counter advances only for files whose names use <id>: NextId 7 and three such files
        // give ids 7, 8, 9 and save 10.
        if(Names.Uses(scan, "<id>")) id++;

        plan.Context = ctx;
        plans[files[i]] = plan;
      }
      if(id != s.NextId) Settings.SaveNextId(id);
    }

    /// <summary>
    /// Uses Ghostscript when present; otherwise counts /Type /Page in the raw bytes read as
    /// Latin-1, the lookahead excluding /Pages. The result is at least 1, and any error gives 1.
    /// </summary>
    static int CountPages(string file) {
      try {
        if(Ghostscript.Find() != null) return GsPdf.PageCount(file);
        string text = PdfFile.Latin1.GetString(File.ReadAllBytes(file));
        return Math.Max(1, Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count);
      } catch(Exception ex) { Util.Log(LogFile, "Liczba stron: " + ex.Message); return 1; }
    }

    /// <summary>
    /// Logs whether and by which term the search text was found; read errors are logged and give
    /// null.
    /// </summary>
    static string FindContent(string file, Settings s, out string term) {
      term = "";
      try {
        string r = Content.Find(file, s.SearchText, s.TakeLine, out term);
        Util.Log(LogFile, (r == null ? "Nie znaleziono \"" + s.SearchText + "\"" : "Znaleziono po \"" + term + "\": " + r) + ": " + Path.GetFileName(file));
        return r;
      } catch(Exception ex) {
        Util.Log(LogFile, "Blad odczytu tresci: " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// When a multi-page PDF uses &lt;pageno&gt; and Ghostscript exists, each page is extracted to
    /// a temp PDF and saved separately with bold level 0; otherwise one save with PageNo 1. PageNo
    /// is set before folder and name are built, count reports files written, and the last saved
    /// path is returned.
    /// </summary>
    static string Deliver(string source, string folderPattern, Plan plan, out int count) {
      NameContext ctx = plan.Context;
      string extension = Path.GetExtension(source).ToLowerInvariant();
      string scan = folderPattern + plan.Pattern;
      bool split = ctx.PageCount > 1 && extension == ".pdf" && Names.Uses(scan, "<pageno>") && Ghostscript.Find() != null;
      count = split ? ctx.PageCount : 1;
      string last = null;
      for(int page = 1; page <= count; page++) {
        ctx.PageNo = page;
        string folder = Names.Folder(folderPattern, ctx);
        string name = Names.Build(plan.Pattern, ctx);
        Directory.CreateDirectory(folder);
        if(!split) {
          last = SaveFile(source, folder, name, extension, plan.Bold);
        } else {
          string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
          try {
            GsPdf.ExtractPage(source, temp, page);
            last = SaveFile(temp, folder, name, extension, 0);
          } finally { if(File.Exists(temp)) File.Delete(temp); }
        }
      }
      return last;
    }

    /// <summary>
    /// Tries the watermark directly, then on a Ghostscript-rewritten copy, and finally copies the
    /// file unmarked; each failure is only logged.
    /// </summary>
    static void Stamp(string source, string target) {
      try { Watermark.Apply(source, target); return; }
      catch(Exception ex) { Util.Log(LogFile, "Znak wodny: " + ex.Message); }
      if(Ghostscript.Find() != null) {
        string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        try { GsPdf.Rewrite(source, tmp); Watermark.Apply(tmp, target); return; }
        catch(Exception ex) { Util.Log(LogFile, "Znak wodny po przepisaniu: " + ex.Message); }
        finally { if(File.Exists(tmp)) File.Delete(tmp); }
      }
      File.Copy(source, target, true);
    }

    /// <summary>
    /// Optionally darkens and watermarks the source into a temp file inside the target folder, then
    /// moves it to the first free name: name.ext, name (2).ext, name (3).ext. PDFs reported as
    /// Ghostscript output are not darkened, and a darkening failure keeps the original. Temp files
    /// are removed in finally whether or not the move happened.
    /// </summary>
    static string SaveFile(string source, string folder, string name, string extension, int bold) {
      string tmp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
      string bolded = null;
      try {
        string input = source;
        if(bold > 0 && extension == ".pdf" && !GsPdf.IsFromGhostscript(source)) {
          bolded = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
          try { PdfPage.Darken(source, bolded, bold); input = bolded; }
          catch(Exception ex) { Util.Log(LogFile, "Pogrubienie nieudane, zapisuje oryginal: " + ex.Message); }
        }
        if(extension == ".pdf" && License.NeedsWatermark()) Stamp(input, tmp);
        else File.Copy(input, tmp, false);
        for(int i = 1; ; i++) {
          string candidate = Path.Combine(folder, name + (i == 1 ? "" : " (" + i + ")") + extension);
          if(!File.Exists(candidate)) { File.Move(tmp, candidate); return candidate; }
        }
      } finally {
        if(File.Exists(tmp)) File.Delete(tmp);
        if(bolded != null && File.Exists(bolded)) File.Delete(bolded);
      }
    }
  }
}
