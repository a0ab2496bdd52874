using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using DormeTec;
using Xunit;

public class CaptureTests
{
    class Service : CaptureService
    {
        public void Start() { OnStart(new string[0]); }
        public void Halt() { OnStop(); }
    }

    static void Send(string text)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", 9177))
        {
            NetworkStream stream = client.GetStream();
            byte[] data = Encoding.GetEncoding(28591).GetBytes(text);
            stream.Write(data, 0, data.Length);
            client.Client.Shutdown(SocketShutdown.Send);
            while (stream.Read(data, 0, data.Length) > 0) { }
        }
    }

    static string Landed(string user, string pattern)
    {
        string dir = Path.Combine(Const.QueueDir, user);
        string file = null;
        Spool.Wait(() => Directory.Exists(dir) && (file = Directory.GetFiles(dir, pattern).FirstOrDefault()) != null);
        Assert.True(file != null, pattern + " not in " + dir);
        File.Delete(file);
        return file;
    }

    static List<int> Agents()
    {
        List<int> found = new List<int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
            try
            {
                if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("DormeTec.exe\0--agent"))
                    found.Add(int.Parse(Path.GetFileName(dir)));
            }
            catch (Exception) { }
        return found;
    }

    [Fact]
    public void PrintedJobLandsInTheUsersQueueAndTheServiceStartsOneAgent()
    {
        string printer = Spool.Printer();
        Service service = new Service();
        service.Start();
        try
        {
            Spool.Job(printer, 41, "tester", "C:\\docs\\Invoice 7.docx");
            Send("%PDF-1.4\n%%EOF\n");
            Landed("tester", "*__41__Invoice 7.pdf");
            Spool.Job(printer, 42, "tester", "Report");
            Send("\x1B%-12345X@PJL JOB\r\n%!PS-Adobe-3.0\nshowpage\n");
            Landed("tester", "*__42__Report.ps");
            Spool.Job(printer, 43, "tester", "Raw");
            Send("\x1B" + "E raw printer data");
            Landed("tester", "*__43__Raw.prn");

            Spool.Wait(() => Agents().Count > 0);
            Spool.Job(printer, 44, Environment.UserName, "Mine");
            Send("%PDF-1.4\n%%EOF\n");
            Landed(Util.SafeName(Environment.UserName, 100).ToLowerInvariant(), "*__44__Mine.pdf");
            Assert.Single(Agents());

            // The service's start set the PostScript defaults for all users: 600 dpi.
            byte[] devmode = File.ReadAllBytes(Path.Combine(printer, "devmode"));
            Assert.Equal(600, BitConverter.ToInt16(devmode, 90));
        }
        finally
        {
            service.Halt();
            foreach (int pid in Agents()) System.Diagnostics.Process.GetProcessById(pid).Kill();
        }
    }
}
