using Nucleus.Coop.Host.Services;
using System;
using System.Windows.Forms;

namespace Nucleus.Coop.Host
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The first argument, when given, is the game the page offers first.
            HostStartup.GameId = args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]) ? args[0].Trim() : null;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            HostApplication.Run();
        }
    }
}
