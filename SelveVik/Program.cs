using System;
using System.Windows.Forms;

namespace SelveVik
{
    static class Program
    {
        // The arguments of a launcher: its process id, the "SQLite" setting and a connection string (see mainForm_Load).
        public static string[] startupArgs;

        [STAThread]
        static void Main(string[] args)
        {
            startupArgs = args;
            Application.EnableVisualStyles();
            Application.Run(new mainForm());
        }
    }
}
