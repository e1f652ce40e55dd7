using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.Core.Platform
{
    /// <summary>Одна программа, которая держит открытой память игры.</summary>
    public sealed class ProcessOpener
    {
        /// <summary>
        /// These fields are filled by MemoryScan.FindOpeners for each program it finds.
        /// </summary>
        public int Pid;
        public string Name = "";
        public string Path = "";
        public bool CanWrite;
        public bool ValidlySigned;
        public string Publisher = "";
    }

    // ---------------------------------------------------------------- services

    /// <summary>
    /// Текущая реализация платформы.
    /// </summary>
    public static class PlatformServices
    {
        private static IPlatform _current;

        public static IPlatform Current
        {
            // Detection runs on first use and is then kept. Override(null) makes the next read
            // detect again.
            get { return _current ?? (_current = Detect()); }
        }

        /// <summary>Тестовый хук: подставить свою реализацию, не дожидаясь автовыбора.</summary>
        public static void Override(IPlatform platform)
        {
            _current = platform;
        }

        private static IPlatform Detect()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return new Windows.WindowsPlatform();

            // Any other OS fails here, on the first use of Current.
            throw new System.PlatformNotSupportedException(
                "This build of the launcher is for Windows only; the cross-platform one is MuLauncher.App.");
        }
    }
}
