/*
 * Drives the update install from a timer: while the process with id Program.FiresyncProcessId
 * still runs, a tick does nothing. The first tick after it has gone starts Program.Installer, and
 * later ticks close the form once the installer reports IsFinished.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Update_Installer
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Set before Start so the installer is started on one tick only.
        /// </summary>
        bool installStarted = false;

        public MainForm()
        {
            InitializeComponent();
        }

        private void installTimer_Tick(object sender, EventArgs e)
        {
            if (!installStarted)
            {
                // wait for FragmentSync to exit before touching its files
                if (IsFiresyncRunning())
                    return;

                installStarted = true;
                Program.Installer.Start();
            }
            else if (Program.Installer.IsFinished)
            {
                installTimer.Stop();
                Close();
            }
        }

        private static bool IsFiresyncRunning()
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, so a
                // process that has already ended counts as not running.
                return !Process.GetProcessById(Program.FiresyncProcessId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
