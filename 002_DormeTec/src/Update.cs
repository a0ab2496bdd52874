using System;

namespace DormeTec
{
    internal class UpdateInfo
    {
        public string Version = "";
        public long Size;
        public string Notes = "";
        public bool HasFile;
    }

    internal static class Updater
    {
        public static void Log(string message) { throw new NotSupportedException(); }
        public static bool Verify(string path, UpdateInfo info) { throw new NotSupportedException(); }
    }

    internal class UpdateDownload
    {
        public bool Corrupt;
        public string Run(UpdateInfo info, Action<long> progress) { throw new NotSupportedException(); }
        public void Cancel() { throw new NotSupportedException(); }
    }

    internal class ResultDialog : SmallDialog
    {
        public ResultDialog(bool ok, string message, string details, bool notice) : base("", 10, 10) { throw new NotSupportedException(); }
    }
}
