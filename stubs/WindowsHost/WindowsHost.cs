// Stand-in for the Windows host (not part of the launcher). On Windows the launcher picks
// WindowsPlatform itself; PlatformServices refuses any other OS, so on this machine this tiny
// console program makes that choice through the code's own hook and then runs Launcher.exe's
// entry point with its own arguments.
using System;
using System.Reflection;

static class WindowsHost
{
    [STAThread]
    static void Main(string[] args)
    {
        MuLauncher.Core.Platform.PlatformServices.Override(new MuLauncher.Core.Platform.Windows.WindowsPlatform());
        typeof(MuLauncher.Core.Config).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }
}
