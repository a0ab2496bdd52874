using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DormeTec;
using Microsoft.Win32;
using Xunit;

// An update server on this machine, and the machine's UpdateUrl pointed at it.
public class UpdateServer : IDisposable
{
    public static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");
    public string Version = "20991231-1";
    readonly HttpListener listener = new HttpListener();
    public readonly string Root;

    public UpdateServer()
    {
        int port = new Random().Next(20000, 40000);
        Root = "http://127.0.0.1:" + port + "/u/";
        listener.Prefixes.Add(Root);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\PRINT-PDF-RemoteAdmin.pl", "UpdateUrl", Root + "latest.json");
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            byte[] body = context.Request.Url.AbsolutePath.EndsWith(".json")
                ? Encoding.UTF8.GetBytes("{\"version\":\"" + Version + "\",\"size\":" + Installer.Length + ",\"sha256\":\"" + Hash(Installer) +
                    "\",\"file\":\"files/setup.exe\",\"notes\":\"Faster saving\"}")
                : Installer;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public static string Hash(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    public void Dispose()
    {
        listener.Stop();
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PRINT-PDF-RemoteAdmin.pl", true))
            if (key != null) key.DeleteValue("UpdateUrl", false);
    }
}

public class UpdateTests : IClassFixture<UpdateServer>
{
    readonly UpdateServer server;

    public UpdateTests(UpdateServer server) { this.server = server; }

    [Fact]
    public void CheckOffersANewerVersionAndIgnoresTheInstalledOne()
    {
        server.Version = "20991231-1";
        UpdateInfo info = Updater.Check();
        Assert.Equal("20991231-1", info.Version);
        Assert.Equal(UpdateServer.Installer.Length, info.Size);
        Assert.Equal("Faster saving", info.Notes);
        Assert.Equal(server.Root + "files/setup.exe", info.Url);
        server.Version = Ver.Text;
        Assert.Null(Updater.Check());
    }

    [Fact]
    public void VerifyNeedsTheNamedSizeAndHash()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, UpdateServer.Installer);
        UpdateInfo info = new UpdateInfo { Size = UpdateServer.Installer.Length, Sha256 = UpdateServer.Hash(UpdateServer.Installer).ToLowerInvariant() };
        Assert.True(Updater.Verify(path, info));
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("installer bytez"));
        Assert.False(Updater.Verify(path, info));
    }

    [Fact]
    public void DownloadOfAnotherSizeIsCorruptAndLeavesNoFile()
    {
        UpdateInfo info = new UpdateInfo { Url = server.Root + "files/setup.exe", Size = UpdateServer.Installer.Length };
        UpdateDownload good = new UpdateDownload();
        long seen = 0;
        string path = good.Run(info, done => seen = done);
        Assert.Equal(UpdateServer.Installer, File.ReadAllBytes(path));
        Assert.Equal(info.Size, seen);
        File.Delete(path);

        info.Size += 5;
        UpdateDownload bad = new UpdateDownload();
        Assert.Null(bad.Run(info, done => { }));
        Assert.True(bad.Corrupt);
        Assert.False(File.Exists(path) || File.Exists(path + ".part"));
    }

    [Fact]
    public void DownloadOfAnUnnamedSizeIsDeliveredAndVerifiedByItsHash()
    {
        UpdateInfo info = new UpdateInfo { Url = server.Root + "files/setup.exe", Sha256 = UpdateServer.Hash(UpdateServer.Installer) };
        DialogResult result = DialogResult.None;
        string path = null;
        Thread ui = new Thread(() => { using (DownloadForm form = new DownloadForm(info)) { result = form.ShowDialog(); path = form.FilePath; } });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(30000));
        Assert.Equal(DialogResult.OK, result);
        Assert.True(Updater.Verify(path, info));
        File.Delete(path);
    }
}
