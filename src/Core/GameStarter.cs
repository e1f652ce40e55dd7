/*
 * Writes the player's launcher settings where the game reads them and starts the game process with
 * the right arguments and working folder. ApplySettings and ApplyGraphics each load the optional
 * settings file once, pass it to Write for every value, and save it once at the end. Write also
 * puts each value in the registry. Start builds the command line from the game, server and embed
 * arguments. The remaining helpers test write access to the client folder and relaunch the
 * launcher elevated.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MuLauncher.Core
{
    /// <summary>
    /// Запуск игры и запись её настроек: в HKCU по [GameRegistry] Path (имя каждого значения — из
    /// своего ключа [GameRegistry], пустое — у игры такого нет) и, если задан [Game] ConfigFile, в
    /// файл настроек, который перекрывает реестр.
    /// </summary>
    public static class GameStarter
    {
        /// <summary>Полный путь к exe игры в папке клиента.</summary>
        public static string FindGameExe(Config cfg)
        {
            // A null GameExeHere yields the full path of ClientDir itself; forward slashes in the
            // configured name become the platform separator.
            return Path.GetFullPath(Path.Combine(cfg.ClientDir, (cfg.GameExeHere ?? "").Replace('/', Path.DirectorySeparatorChar)));
        }

        public static void ApplySettings(Config cfg)
        {
            // The resolution is stored as its index in cfg.Resolutions, not as text. With
            // Resolutions 800x600, 1024x768 and a user choice of 1024X768, the value written is 1;
            // a choice not in the list writes nothing.
            int res = cfg.Resolutions.FindIndex(r => string.Equals(r, cfg.UserResolution, StringComparison.OrdinalIgnoreCase));
            ClientLang lang = cfg.CurrentClientLang;
            Ini file = LoadFile(cfg);
            Write(cfg, file, cfg.RegId, cfg.UserId);
            if (res >= 0) Write(cfg, file, cfg.RegResolution, res);
            Write(cfg, file, cfg.RegColorDepth, cfg.UserColorDepth);
            Write(cfg, file, cfg.RegWindowMode, cfg.UserWindowed ? 1 : 0);
            Write(cfg, file, cfg.RegSound, cfg.UserSound ? 1 : 0);
            Write(cfg, file, cfg.RegMusic, cfg.UserMusic ? 1 : 0);
            // Volume is 100 while either sound or music is on, and 0 only when both are off.
            Write(cfg, file, cfg.RegVolume, cfg.UserSound || cfg.UserMusic ? 100 : 0);
            // Passing null as the file sends the language code to the registry only; the file gets
            // the language name on the next line instead.
            if (lang != null) Write(cfg, null, cfg.RegLang, lang.Code);
            // в файле настроек язык лежит под ключом Language и по имени
            if (lang != null && file != null) file.Set(cfg.GameConfigSection ?? "", "Language", lang.Name);
            SaveFile(cfg, file);
        }

        public static void ApplyGraphics(Config cfg)
        {
            Ini file = LoadFile(cfg);
            Write(cfg, file, cfg.RegGraphics, cfg.UserGraphics);
            SaveFile(cfg, file);
        }

        /// <summary>Значение в реестр и, если file не null, в файл настроек (он сохраняется один раз, SaveFile).</summary>
        private static void Write(Config cfg, Ini file, string name, object value)
        {
            // An empty value name means the game has no such setting, so neither the registry nor
            // the file is touched.
            if (string.IsNullOrEmpty(name)) return;
            if (!string.IsNullOrEmpty(cfg.RegPath))
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(cfg.RegPath))
                        if (k != null) k.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                }
                catch (Exception e) { Log.Warn("настройка " + name + " не записана в реестр: " + e.Message); }
            }
            if (file != null) file.Set(cfg.GameConfigSection ?? "", name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        private static string FilePath(Config cfg)
        {
            // Callers reach this only after LoadFile has confirmed that GameConfigFile is set.
            return Path.Combine(cfg.ClientDir, cfg.GameConfigFile.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>Файл настроек игры ([Game] ConfigFile); null — не задан или не прочитан.</summary>
        private static Ini LoadFile(Config cfg)
        {
            if (string.IsNullOrEmpty(cfg.GameConfigFile)) return null;
            // A missing file gives an empty document, so the first save creates it; only a read
            // error returns null, which turns off file writes for this pass.
            try { return Ini.Load(FilePath(cfg)); }
            catch (Exception e) { Log.Warn(cfg.GameConfigFile + " не прочитан: " + e.Message); return null; }
        }

        private static void SaveFile(Config cfg, Ini file)
        {
            if (file == null) return;
            try
            {
                string path = FilePath(cfg);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                file.Save(path);
            }
            catch (Exception e) { Log.Warn("настройки не записаны в " + cfg.GameConfigFile + ": " + e.Message); }
        }

        /// <summary>
        /// Запускает игру. embedHost != 0 и UseClientEmbed — клиент получает GameEmbedArgs с
        /// окном лаунчера вместо {hwnd}. clientNumber 0 — одиночный режим.
        /// </summary>
        public static Process Start(Config cfg, IntPtr embedHost, int clientNumber)
        {
            string exe = FindGameExe(cfg);
            if (!File.Exists(exe)) throw new FileNotFoundException(Lang.T("no_client") + " (" + exe + ")", exe);
            // Blank parts are dropped and the rest trimmed before joining with single spaces. For
            // example, GameArgs -a, no server args and embed args -parentHWND {hwnd} with a host
            // handle of 1234 give -a -parentHWND 1234.
            string args = string.Join(" ", new[]
            {
                cfg.GameArgs, cfg.CurrentServer.Args,
                embedHost != IntPtr.Zero && cfg.UseClientEmbed
                    ? (cfg.GameEmbedArgs ?? "").Replace("{hwnd}", embedHost.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture)) : ""
            }.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()));
            var psi = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = string.IsNullOrEmpty(cfg.GameWorkDir) ? Path.GetDirectoryName(exe)
                    : Path.GetFullPath(Path.Combine(cfg.ClientDir, cfg.GameWorkDir.Replace('/', Path.DirectorySeparatorChar))),
                UseShellExecute = cfg.GameAsAdmin,
            };
            if (cfg.GameAsAdmin) psi.Verb = "runas";
            Log.Info("запуск игры" + (clientNumber > 0 ? " (клиент " + clientNumber + ")" : "") + ": " + exe + " " + args);
            return Process.Start(psi);
        }

        public static bool CanWriteToClientDir(Config cfg)
        {
            string probe = Path.Combine(cfg.ClientDir, ".write-test");
            try
            {
                // Writing and deleting a probe file is the whole check; any exception, including
                // access denied, yields false.
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Перезапуск лаунчера с повышением (runas) с теми же аргументами; false — отказ.</summary>
        public static bool RestartElevated()
        {
            try
            {
                string[] a = Environment.GetCommandLineArgs();
                // Skip(1) drops the executable path that GetCommandLineArgs returns first.
                // Arguments containing a space are wrapped in quotes again so each reaches the new
                // instance as one argument.
                string args = string.Join(" ", a.Skip(1).Select(x => x.IndexOf(' ') >= 0 ? "\"" + x + "\"" : x));
                Process.Start(new ProcessStartInfo(SelfUpdate.CurrentExe, args) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch (Win32Exception e) { Log.Warn("повышение прав отклонено: " + e.Message); return false; }
            catch (Exception e) { Log.Warn("перезапуск с повышением не удался: " + e.Message); return false; }
        }
    }
}
