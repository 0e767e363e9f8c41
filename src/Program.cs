using System;

namespace Madden08Setup
{
    static class Program
    {
        [STAThread]
        internal static void Main(string[] args)
        {
            // With no command, the installed folder is the one to remove; with none installed,
            // Run gives its own warning.
            if (!Uninstaller.Handle(args)) Uninstaller.Run(null, Uninstaller.FindInstalled());
        }
    }
}
