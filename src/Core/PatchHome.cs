using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MuLauncher.Core
{
    /// <summary>
    /// patch-home.json — где искать манифест до адреса из настроек. Копия в ресурсах лаунчера
    /// (ResourceDir) приходит вместе с клиентом и называет домашний адрес манифеста
    /// ({"home": "https://…/manifest.win64.json"}); копия в DataDir хранит зеркала последнего
    /// проверенного манифеста ({"mirrors": ["https://…/"]}).
    /// </summary>
    public static class PatchHome
    {
        public const string FileName = "patch-home.json";

        public static bool Read(Config cfg, out string fromPack, out List<string> fromCache)
        {
            fromPack = Json.Str(Json.Field(ReadJson(Path.Combine(cfg.ResourceDir, FileName)), "home")).Trim();
            fromCache = Json.Arr(Json.Field(ReadJson(Path.Combine(cfg.DataDir, FileName)), "mirrors"))
                .Select(x => Json.Str(x).Trim()).Where(x => x.Length > 0).ToList();
            return fromPack.Length > 0 || fromCache.Count > 0;
        }

        /// <summary>Запоминает зеркала манифеста, уже прошедшего подпись и разбор.</summary>
        public static void Remember(Config cfg, Manifest m)
        {
            try
            {
                var o = new Dictionary<string, object> { { "mirrors", m.Mirrors.Cast<object>().ToList() } };
                File.WriteAllText(Path.Combine(cfg.DataDir, FileName), Json.Write(o, true), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Warn(FileName + " не сохранён: " + e.Message); }
        }

        private static object ReadJson(string path)
        {
            try { return File.Exists(path) ? Json.Parse(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch (Exception e) { Log.Warn(path + " не прочитан: " + e.Message); return null; }
        }
    }
}
