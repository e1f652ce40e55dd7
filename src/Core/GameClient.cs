using System;
using System.Diagnostics;

namespace MuLauncher.Core
{
    /// <summary>Один запущенный клиент игры (слот Number, с 1).</summary>
    public class GameClient
    {
        private IntPtr _window;

        public GameClient(int number, Process process, string serverName)
        {
            Number = number; Process = process; ServerName = serverName;
        }

        public int Number { get; private set; }
        public Process Process { get; private set; }
        public string ServerName { get; private set; }
        /// <summary>Окно создано клиентом внутри лаунчера (-parentHWND).</summary>
        public bool NativeEmbed { get; set; }

        /// <summary>Главное окно клиента; IntPtr.Zero, пока оно не появилось.</summary>
        public IntPtr Window
        {
            get
            {
                if (_window != IntPtr.Zero) return _window;
                try { Process.Refresh(); return Process.MainWindowHandle; } catch { return IntPtr.Zero; }
            }
            set { _window = value; }
        }

        public bool Alive
        {
            get { try { return !Process.HasExited; } catch { return false; } }
        }
    }
}
