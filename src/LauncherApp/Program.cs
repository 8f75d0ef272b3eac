/*
 * Runs the launcher window only if no other instance in the same Windows session has created the
 * named mutex; a second launch shows a notice and exits.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    internal const string MutexName = @"Local\SilentFallGodotUpdate";

    [STAThread]
    static void Main()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        bool createdNew;
        // The using block keeps the mutex alive until Application.Run returns, so the
        // single-instance check holds for the window's whole lifetime.
        using (var mutex = new Mutex(false, MutexName, out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show("Silent Fall ya se está ejecutando.", "Silent Fall");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherWindow());
        }
    }
}
