using System;
using System.Windows.Forms;

namespace BraveLix
{
    /// <summary>
    /// 程序入口
    /// </summary>
    static class Program
    {
        /// <summary>
        /// 应用程序主入口点
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles and the text rendering default must be set before any window is
            // created; the rendering call throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the main form closes.
            Application.Run(new MainForm());
        }
    }
}
