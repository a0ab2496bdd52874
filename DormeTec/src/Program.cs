using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace DormeTec
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--agent")
            {
                // Jeden program w sesji: kolejne uruchomienie konczy sie od razu.
                bool first;
                using (Mutex one = new Mutex(true, "Local\\PRINT-PDF-RemoteAdmin.pl-agent", out first))
                {
                    if (!first) return;
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new AgentContext());
                }
                return;
            }
            ServiceBase.Run(new CaptureService());
        }
    }
}
