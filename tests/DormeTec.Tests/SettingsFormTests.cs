using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DormeTec;
using Xunit;

[Collection("agent")]
public class SettingsFormTests
{
    readonly Agent agent;

    public SettingsFormTests(Agent agent) { this.agent = agent; }

    static SettingsForm Open()
    {
        SettingsForm form = null;
        Thread ui = new Thread(() => { form = new SettingsForm(); Application.Run(form); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Spool.Wait(() => form != null && form.IsHandleCreated);
        return form;
    }

    [Fact]
    public void SaveWritesWhatTheUserSetAndTheAgentReadsIt()
    {
        agent.Settings("<document>", "<document> <number>");
        SettingsForm form = Open();
        string folder = Path.Combine(agent.Home, "chosen");
        form.Invoke((MethodInvoker)delegate
        {
            form.folder.Text = folder;
            form.nameSingle.Text = "<date> <document>";
            form.ask.Checked = true;
            form.paper.SelectedIndex = 1;
            form.save.PerformClick();
        });
        Spool.Wait(() => form.IsDisposed);
        Settings s = Settings.Load();
        Assert.Equal(folder, s.Folder);
        Assert.Equal("<date> <document>", s.NameSingle);
        Assert.False(s.AutoSave);
        Assert.Equal(9, s.PaperSize);
        Assert.True(Directory.Exists(folder));
        byte[] devmode = File.ReadAllBytes(Path.Combine(agent.Printer, "devmode." + Environment.UserName));
        Assert.Equal(9, BitConverter.ToInt16(devmode, 78));
        agent.Settings("<document>", "<document> <number>");
    }

    [Fact]
    public void EmptyNamePatternIsRefusedAndNothingWritten()
    {
        agent.Settings("<document>", "<document> <number>");
        byte[] before = File.ReadAllBytes(Settings.UserFile);
        SettingsForm form = Open();
        form.BeginInvoke((MethodInvoker)delegate { form.nameMulti.Text = " "; form.save.PerformClick(); });
        Form message = null;
        Spool.Wait(() => (message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
        Assert.NotNull(message);
        message.Invoke((MethodInvoker)message.Close);
        Assert.Equal(before, File.ReadAllBytes(Settings.UserFile));
        Assert.False(form.IsDisposed);
        form.Invoke((MethodInvoker)form.Close);
    }
}
