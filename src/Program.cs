/*
 * Runs on an STA thread, enables visual styles, turns off compatible text rendering, and runs
 * Forma until that window closes.
 */
using System;
using System.Windows.Forms;

namespace Skype2Expressivo
{
    static class Program
    {
        /// <summary>
        /// Główny punkt wejścia dla aplikacji.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Forma());
        }
    }
}
