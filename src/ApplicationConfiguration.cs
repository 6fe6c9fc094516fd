using System.Windows.Forms;

namespace PCHealthChecker
{
    /// <summary>
    /// net48 has no generated ApplicationConfiguration, so Program.Main calls this one. It must run
    /// before any form is created.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
