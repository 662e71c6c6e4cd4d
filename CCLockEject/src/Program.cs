using System;
using System.Windows.Forms;

namespace CCLockEject
{
    static class Program
    {
        /// <summary>
        /// With no argument, or a number first (Restart passes "1"), runs the tray icon with its form
        /// hidden. Otherwise the arguments name a command of the elevated instance ("Lock", "Unlock",
        /// "Eject Hibernate", "Eject Shutdown", "Password"), whose STATUS is the exit code.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            int number;
            if (args.Length == 0 || int.TryParse(args[0], out number))
            {
                TrayIcon trayIcon = new TrayIcon();
                // the hidden form still needs a window to receive WM_CLOSE at logoff
                IntPtr handle = trayIcon.Handle;
                trayIcon.Display(args);
                Application.Run();
                return 0;
            }

            return (int)new TrayIcon().ProcessCommandWithPassword(args);
        }
    }
}
