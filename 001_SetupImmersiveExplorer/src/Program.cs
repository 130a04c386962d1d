using System;
using System.Windows.Forms;

namespace SetupImmersiveExplorer
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Index 0 is the executable path, so only real switches can match. The first exact,
            // case-sensitive /install or /uninstall runs without any window and ends the process.
            foreach(string arg in Environment.GetCommandLineArgs())
            {
                if (arg == "/install")
                {
                    SetupUtils.Install();
                    return;
                }
                if(arg=="/uninstall")
                {
                    SetupUtils.Uninstall();
                    return;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupMain());
        }
    }
}
