using System;
using System.IO;

namespace MuLauncher.Core
{
    /// <summary>
    /// Ключ HMAC лаунчера (подписи отчётов, счётчика нарушений и пульса). Лежит в файле
    /// launcher.key в ресурсах лаунчера (Data/launcher) — base64 байтов ключа; файл приходит с
    /// лаунчером, сам лаунчер ключ не создаёт. Нет файла — null.
    /// </summary>
    public static class LauncherKeyStore
    {
        public const string FileName = "launcher.key";

        /// <summary>Откуда взят последний ключ, для журнала.</summary>
        public static string Source { get; private set; }

        public static byte[] Get(Config cfg)
        {
            string path = Path.Combine(cfg.ResourceDir ?? "", FileName);
            try
            {
                if (!File.Exists(path)) { Source = null; return null; }
                byte[] key = Convert.FromBase64String(File.ReadAllText(path).Trim());
                if (key.Length == 0) { Source = null; return null; }
                Source = path;
                return key;
            }
            catch (Exception e)
            {
                Log.Warn(FileName + " не прочитан: " + e.Message);
                Source = null;
                return null;
            }
        }
    }
}
