using System.IO;

namespace MuLauncher.Core
{
    /// <summary>Пути для файловых API.</summary>
    public static class PathEx
    {
        /// <summary>
        /// На Windows длинный абсолютный путь получает префикс \\?\ (UNC — \\?\UNC\), чтобы
        /// обойти предел MAX_PATH; в остальных случаях путь возвращается как есть.
        /// </summary>
        public static string LongPath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar != '\\') return path;
            if (path.Length < 240 || path.StartsWith(@"\\?\") || !Path.IsPathRooted(path)) return path;
            string full = Path.GetFullPath(path);
            return full.StartsWith(@"\\") ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
        }
    }
}
