using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DormeTec;
using Xunit;

// The tray agent as Program starts it, on a UI thread of its own, with its files in a temp folder.
public class Agent : IDisposable
{
    public readonly string Printer = Spool.Printer();
    public readonly string Home = Path.Combine(Path.GetTempPath(), "dormetec-agent-" + Guid.NewGuid().ToString("N"));
    public readonly string Queue = Path.Combine(Const.QueueDir, Util.SafeName(Environment.UserName, 100).ToLowerInvariant());
    public string Out;
    internal AgentContext context;
    int job = 100;

    public Agent()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Thread ui = new Thread(() => { context = new AgentContext(); Application.Run(context); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Spool.Wait(() => context != null);
    }

    // Writes the user's settings file as the settings window would, with a new empty folder.
    internal void Settings(string single, string multi, Action<Settings> more = null)
    {
        Out = Path.Combine(Home, "out" + job);
        Settings s = new Settings();
        s.Folder = Out; s.NameSingle = single; s.NameMulti = multi; s.BatchWait = 0; s.Notify = false;
        if (more != null) more(s);
        s.Save();
    }

    public void Queued(string source, string document)
    {
        Directory.CreateDirectory(Queue);
        string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + job + "__" + job++ + "__" + document + Path.GetExtension(source);
        File.Copy(source, Path.Combine(Queue, name + ".part"));
        File.Move(Path.Combine(Queue, name + ".part"), Path.Combine(Queue, name));
    }

    public string[] Saved(int count)
    {
        Spool.Wait(() => Directory.Exists(Out) && Directory.GetFiles(Out).Length >= count && Directory.GetFiles(Queue).Length == 0, 40);
        return Directory.Exists(Out) ? Directory.GetFiles(Out).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
    }

    public void Dispose()
    {
        context.ExitThread();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }
}

[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<Agent> { }

[Collection("agent")]
public class AgentTests
{
    readonly Agent agent;
    readonly string pdf = TestPdf.Write(Path.GetTempFileName() + ".pdf", 0, new[] { "Invoice no: FV-12", "Total 100" }, new[] { "Two" }, new[] { "Three" });

    public AgentTests(Agent agent) { this.agent = agent; }

    [Fact]
    public void SameJobTwiceIsNotOverwritten()
    {
        agent.Settings("<document>", "<document> <number>");
        agent.Queued(pdf, "Invoice 7");
        Assert.Equal(new[] { "Invoice 7.pdf" }, agent.Saved(1));
        Assert.Equal(new[] { true, true, true }, TestPdf.Watermarked(Path.Combine(agent.Out, "Invoice 7.pdf")));
        agent.Queued(pdf, "Invoice 7");
        Assert.Equal(new[] { "Invoice 7 (2).pdf", "Invoice 7.pdf" }, agent.Saved(2));
    }

    [Fact]
    public void PagesAreSplitWhenThePatternNumbersThem()
    {
        agent.Settings("<document>-<pageno> of <pagecount>", "x");
        agent.Queued(pdf, "Report");
        Assert.Equal(new[] { "Report-1 of 3.pdf", "Report-2 of 3.pdf", "Report-3 of 3.pdf" }, agent.Saved(3));
    }

    static int Dark(string pdf) { return TestPdf.Render(pdf, 50)[0].Count(b => b < 128); }

    [Fact]
    public void BoldSettingSavesADarkerPdf()
    {
        agent.Settings("<document>", "x");
        agent.Queued(pdf, "Plain");
        string plain = Path.Combine(agent.Out, agent.Saved(1)[0]);
        agent.Settings("<document>", "x", s => s.Bold = 3);
        agent.Queued(pdf, "Bold");
        string bold = Path.Combine(agent.Out, agent.Saved(1)[0]);
        Assert.True(Dark(bold) > Dark(plain) * 1.2, Dark(bold) + " vs " + Dark(plain));
    }

    [Fact]
    public void TrayMenuOpensTheFolderAndTheLog()
    {
        agent.Settings("<document>", "x", s => s.Folder = agent.Home);
        Control ui = (Control)typeof(AgentContext).GetField("ui", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(agent.context);
        NotifyIcon icon = (NotifyIcon)typeof(AgentContext).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(agent.context);
        string shell = Path.Combine(Path.GetDirectoryName(Spool.Printer()), "shell.log");
        ui.Invoke((MethodInvoker)delegate { icon.ContextMenuStrip.Items[2].PerformClick(); icon.ContextMenuStrip.Items[3].PerformClick(); });
        string[] expected = { "explorer.exe " + agent.Home, "notepad.exe " + AgentContext.LogFile.Replace('\\', '/') };
        Spool.Wait(() => File.Exists(shell) && File.ReadAllLines(shell).Length == 2);
        Assert.Equal(expected, File.ReadAllLines(shell).OrderBy(line => line));
    }

    [Fact]
    public void PostScriptBecomesPdf()
    {
        string ps = Path.GetTempFileName() + ".ps";
        File.WriteAllText(ps, "%!PS-Adobe-3.0\n%%Title: (Quarter)\n/Helvetica findfont 20 scalefont setfont 72 700 moveto (Hello) show showpage\n");
        agent.Settings("<title> by <document>", "x");
        agent.Queued(ps, "Report");
        Assert.Equal(new[] { "Quarter by Report.pdf" }, agent.Saved(1));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(agent.Out, "Quarter by Report.pdf")));
    }

    [Fact]
    public void IdsAreConsecutiveAndKeptInTheSettings()
    {
        agent.Settings("<id>", "<id>-<number>", s => s.NextId = 7);
        agent.Queued(pdf, "a");
        agent.Queued(pdf, "b");
        Assert.Equal(new[] { "7-1.pdf", "8-2.pdf" }, agent.Saved(2));
        Assert.Equal(9, Settings.Load().NextId);
    }

    [Fact]
    public void FoundValueNamesTheFileOnlyWithContentSearchOn()
    {
        agent.Settings("<document>", "x", s => { s.SearchText = "Invoice no"; s.ContentName = "<search> <found>"; });
        agent.Queued(pdf, "Scan");
        Assert.Equal(new[] { "Scan.pdf" }, agent.Saved(1));
        agent.Settings("<document>", "x", s => { s.UseMrn = true; s.SearchText = "Order; Invoice no"; s.ContentName = "<search> <found>"; });
        agent.Queued(pdf, "Scan");
        Assert.Equal(new[] { "Invoice no FV-12.pdf" }, agent.Saved(1));
    }

    [Fact]
    public void CancelledSaveDialogDropsTheFilesAndGivesTheIdsBack()
    {
        agent.Settings("<id>", "<id>", s => { s.AutoSave = false; s.NextId = 20; });
        agent.Queued(pdf, "a");
        SaveDialog dialog = null;
        Spool.Wait(() => (dialog = Application.OpenForms.OfType<SaveDialog>().FirstOrDefault()) != null);
        Assert.NotNull(dialog);
        Assert.Equal(agent.Out, dialog.Folder);
        dialog.Invoke((MethodInvoker)delegate { ((Button)dialog.CancelButton).PerformClick(); });
        Spool.Wait(() => Directory.GetFiles(agent.Queue).Length == 0);
        Assert.Empty(Directory.GetFiles(agent.Queue));
        Assert.False(Directory.Exists(agent.Out));
        Assert.Equal(20, Settings.Load().NextId);
    }
}
