/*
 * Creates the data folder, loads the settings and starts the admin log before MainForm is built,
 * since its constructor reads CoreSettings.
 */
using System;
using System.IO;
using System.Windows.Forms;
using cb0tServer;

namespace sb0t_winGUI
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Directory.CreateDirectory(RunOnceFileUpdater.sbotpath + "data");
            CoreSettings.Load();
            AdminLog.Init();

            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
