/*
 * Starts the WinForms app: it enables visual styles and runs a Client window, given the
 * command-line arguments, until it closes.
 */
using System;
using System.Windows.Forms;

namespace DalvaNia
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Client(args));
        }
    }
}
