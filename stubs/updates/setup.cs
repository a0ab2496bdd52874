// Stand-in (not part of the product) for the vendor's installer that an update downloads: notes
// its start and arguments in shell.log in the spool folder, as stubs/bin/explorer.exe and
// notepad.exe do ($DORMETEC_SPOOL, default /tmp/dormetec-spool). stubs/updates/serve builds it.
using System;
using System.IO;

static class Setup
{
    static void Main(string[] args)
    {
        string spool = Environment.GetEnvironmentVariable("DORMETEC_SPOOL");
        string log = Path.Combine(string.IsNullOrEmpty(spool) ? "/tmp/dormetec-spool" : spool, "shell.log");
        File.AppendAllText(log, "setup.exe " + string.Join(" ", args) + "\n");
    }
}
