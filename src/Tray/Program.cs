/*
 * Runs the tray's message loop on an STA thread until TrayApplicationContext ends it.
 */
using System.Windows.Forms;

namespace CydaTra.Connector;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new TrayApplicationContext());
    }
}
