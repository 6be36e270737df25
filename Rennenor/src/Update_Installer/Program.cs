/*
 * Entry point of the update installer. It requires at least five command-line arguments: the first
 * is kept as a process id and the next four go to the Installer constructor. It then runs
 * MainForm, which can reach both values through the static read-only properties. After the form
 * closes, it starts fs.exe from the root directory given as the second argument.
 */
using System;
using System.Windows.Forms;
using Rennenor.RennenorClient;

namespace Update_Installer
{
    static class Program
    {
        static private bool debugMode = false;

        static private Installer installer;

        static private int firesyncProcessId;

        /// <value>Property <c>Installer</c> returns the Installer class singleton</value>
        static public Installer Installer
        {
            get { return Program.installer; }
        }

        /// <value>Property <c>FiresyncProcessId</c> returns the process id of FragmentSync</value>
        static public int FiresyncProcessId
        {
            get { return Program.firesyncProcessId; }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // perform argument validation
            if (args.Length < 5)
            {
                // bad arguments
                string argsStr = "Missing arguments\n\r\n\r";
                // Echoes every argument it did receive, to show which ones are missing.
                for (int i = 0; i < args.Length; i++)
                {
                    argsStr += "arg[" + i + "] = " + args[i] + "\n\r";
                }

                MessageBox.Show(argsStr, "Fragment Sync Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Convert.ToInt32 throws on a non-numeric argument, and nothing here catches it; the
            // fourth argument is parsed the same way.
            firesyncProcessId = Convert.ToInt32(args[0]);

            installer = new Installer(args[1], args[2], Convert.ToInt32(args[3]), args[4]);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Application.Run blocks until the main form closes, so the restart below happens only
            // after the form has finished.
            Application.Run(new MainForm());

            // restart fragmentSync
            string rootDir = args[1];
            // Adds a separator so fs.exe lands inside the directory, for example a root of C:\app
            // gives C:\app\fs.exe.
            if (!rootDir.EndsWith("\\") && !rootDir.EndsWith("/"))
                rootDir = rootDir + "\\";

            // Any failure to start the program is swallowed, and the installer exits without a
            // message.
            try
            {
                System.Diagnostics.Process.Start(rootDir + "fs.exe");
            }
            catch (Exception)
            {
            }
        }
    }
}
