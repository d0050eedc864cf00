using System;
using System.Windows.Forms;

namespace Telronex {
    internal static class Program {
        /// <summary>
        /// Starts the library, runs the main window, and shuts the library down when it closes.
        /// </summary>
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            CyneTro.CyneTro.Initialise();
            try {
                Application.Run(new MainForm());
            }
            finally {
                CyneTro.CyneTro.Shutdown();
            }
        }
    }
}
