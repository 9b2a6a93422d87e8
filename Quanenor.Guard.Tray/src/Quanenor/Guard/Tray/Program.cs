/*
 * Windows Forms needs a single-threaded apartment, so Main applies the app's configuration, then
 * runs the dashboard until it closes.
 */
using System;
using System.Windows.Forms;

namespace Quanenor.Guard.Tray;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new Dashboard());
    }
}
