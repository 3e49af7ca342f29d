using System;
using System.Windows.Forms;

namespace SDN_CALIBRATION1
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This has to run before the first window is created, so it comes before
            // Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
                       
            Application.Run(new frmCal());

        }
    }
}
