/*
 * Starts the Windows Forms application with visual styles enabled and runs a grsums form as the
 * main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace melviFen
{
    static class Program
    {
        /// <summary>
        /// Η κύρια είσοδος της εφαρμογής.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new grsums());
        }
    }
}
