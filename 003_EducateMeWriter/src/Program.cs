/*
 * Entry point of the Writer: sets up visual styles and text rendering, then runs frmMain as the
 * main window until it closes.
 */
using System;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EducateMe.Tests")]

namespace EducateMeWriter
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
