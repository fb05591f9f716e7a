/*
 * Starts the hot-folder monitor's background thread, then runs the hot-file list window on this
 * thread; closing the window ends the process and the monitor.
 */
using QuadeLia.InsepectClient.setting;
using System;
using System.Windows.Forms;

namespace QuadeLia.InsepectClient
{
    static class Program
    {
        public static FileMonitor fileMonitor;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            fileMonitor = new FileMonitor();
            fileMonitor.Start();
            Application.Run(new FrmHotFileList());
        }
    }
}
