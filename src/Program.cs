/*
 * Entry point: applies WinForms application configuration, then runs MainForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace PCHealthChecker
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
