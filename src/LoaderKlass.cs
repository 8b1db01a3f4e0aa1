/*
 * Shows the loader form with the first two command-line arguments as parameter and program name,
 * each empty when absent. The form is shown only if no other process shares this process's name.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Loader
{
    static class LoaderKlass
    {
        /// <summary>
        /// Punkt wejścia dla aplikacji.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string cPar, cProg;
            cPar = "";
            cProg = "";
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Załaduj param.

            if (args.Length > 0)
            {
                cPar = args[0];
            }
            if (args.Length > 1)
            {
                cProg = args[1];
            }
            // Uruchom loader
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length == 1)
            {
                // When another instance with the same process name is running, Main returns
                // without showing anything.
                Application.Run(new StartLoader(cPar, cProg));
            }
        }
    }
}
