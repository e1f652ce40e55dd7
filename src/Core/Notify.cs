using System;

namespace MuLauncher.Core
{
    /// <summary>Сообщение игроку из Core без ссылки на WinForms: Program.Main ставит Alert.</summary>
    public static class Notify
    {
        public static Action<string, string> Alert;

        public static void Warn(string title, string text)
        {
            Log.Warn(title + ": " + text);
            var a = Alert;
            if (a == null) return;
            try { a(title, text); } catch (Exception ex) { Log.Warn("сообщение не показано: " + ex.Message); }
        }
    }
}
