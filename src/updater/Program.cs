/*
 * Shows the updater window when given arguments, and in both modes ends by scheduling removal of
 * the updater's own folder; with no arguments it only does that removal.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using RnD.Apps.Updater;

namespace Updater
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                //режим чистки
                Cleanup();                
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);            
            Application.Run(new MainView(args));
            Cleanup();
        }

        private static void Cleanup()
        {
            // choice waits three seconds so this process can exit first, and cd .. steps out of
            // the folder so rd can delete it.
            var startInfo = new ProcessStartInfo("cmd.exe", "/C choice /C Y /D Y /T 3 & cd .. & rd /S /Q \"" + Application.StartupPath + "\"");
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(startInfo);
        }
    }
}
