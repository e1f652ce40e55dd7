using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MuLauncher.Core
{
    /// <summary>
    /// Журнал лаунчера: launcher.log в папке, заданной Init. Строки до Init копятся в памяти и
    /// пишутся, как только папка известна. Init можно звать повторно (SelfInstall, потом Program).
    /// Пишут и рабочие потоки, поэтому всё под одной блокировкой.
    /// </summary>
    public static class Log
    {
        public const string FileName = "launcher.log";
        private static readonly object Sync = new object();
        private static readonly List<string> Early = new List<string>();
        private static string _path;

        public static void Init(string dir)
        {
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, FileName);
                    if (Early.Count > 0) File.AppendAllText(_path, string.Concat(Early), Encoding.UTF8);
                    Early.Clear();
                }
                catch { _path = null; }
            }
        }

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Warn(string msg) { Write("WARN", msg); }
        public static void Error(string msg, Exception ex = null)
        {
            Write("ERROR", ex == null ? msg : msg + ": " + ex);
        }

        private static void Write(string level, string msg)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine;
            lock (Sync)
            {
                if (_path == null) { Early.Add(line); return; }
                try { File.AppendAllText(_path, line, Encoding.UTF8); }
                catch { /* журнал не должен ронять лаунчер */ }
            }
        }
    }
}
