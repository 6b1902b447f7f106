using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace FiddlerCap2
{
    /// <summary>
    /// Start FiddlerCap
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This must run before any window is created, including the locale error message box
            // below.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Allow the user to specify which language to use
            string[] args = Environment.GetCommandLineArgs();
            string locale;
            foreach (string arg in args)
            {
                // try to just parse out the string we need
                if (arg.IndexOf("locale:", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    try
                    {
                        // 7 is the length of "locale:", so everything after it is the culture
                        // name; "/locale:fr-FR" gives "fr-FR". If several arguments match, the
                        // last one that parses wins.
                        locale = arg.Substring(arg.IndexOf("locale:", StringComparison.OrdinalIgnoreCase) + 7);
                        // An unknown culture name throws here, so both cultures keep their
                        // previous values and startup continues after the message box.
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(locale);
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(locale);
                    }
                    catch (Exception x)
                    {
                        MessageBox.Show("Locale setting failed:\n" + x.Message, "Failed to use specified locale");
                    }
                }
            }

            using (System.Threading.Mutex mtx = new System.Threading.Mutex(false, "Global\\FiddlerCap"))
            {
                // This works to ensure that only one instance is active, EVEN IN MULTIPLE TS SESSIONS on one machine

                if (!mtx.WaitOne(0, false))
                {
                    // OK, we didn't get the mutex so another instance of FiddlerCap is already running.  Before we
                    // barf out and give up, we'll see if we can find & activate the existing app.

                    // Get a handle for an application window by its title.
                    IntPtr hWnd = Win32Util.FindWindow(null, "FiddlerCap Web Recorder");

                    if (hWnd.ToInt32() != 0)
                    {
                        // If the main window is minimized, restore it
                        if (Win32Util.IsIconic(hWnd))
                        {
                            // SW_SHOW alone leaves a minimized window minimized, so restore it
                            // first.
                            Win32Util.ShowWindowAsync(hWnd, Win32Util.SW_RESTORE);
                        }

                        // Make the form visible and activate it.
                        Win32Util.ShowWindowAsync(hWnd, Win32Util.SW_SHOW);
                        Win32Util.SetForegroundWindow(hWnd);
                    }
                    else
                    {
                        MessageBox.Show("FiddlerCap is already running on this machine.\n\nMaybe another user or a terminal services session?", "Fiddler Startup Aborted");
                    }
                    return;
                }

                // The mutex stays owned for as long as the main form runs and is released only
                // when the using block ends.
                Application.Run(new frmMain());
                
            }
        }
    }
}
