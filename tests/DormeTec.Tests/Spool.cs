using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A fresh stand-in printer (stubs/win32) in a folder of its own for each test.
static class Spool
{
    public static string Printer()
    {
        string root = Path.Combine(Path.GetTempPath(), "dormetec-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("DORMETEC_SPOOL", root);
        string printer = Path.Combine(root, "Print-to-PDF-RemoteAdmin.pl");
        Directory.CreateDirectory(printer);
        return printer;
    }

    public static void Job(string printer, int id, string user, string document)
    {
        File.WriteAllText(Path.Combine(printer, "jobs"), id + "\t0x10\t" + user + "\t" + document + "\n");
    }

    public static void Wait(Func<bool> done, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end) System.Threading.Thread.Sleep(100);
    }
}
