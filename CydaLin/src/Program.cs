using System;
using System.Windows.Forms;

namespace CydaLin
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
            Application.SetCompatibleTextRenderingDefault(false);
            // WeightDisplayer is the main form, and closing it ends the application.
            Application.Run(new WeightDisplayer());
        }
    }
}
