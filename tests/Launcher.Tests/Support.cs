using System;
using System.IO;
using MuLauncher.Core;
using MuLauncher.Core.Platform;
using MuLauncher.Core.Platform.Windows;

namespace Launcher.Tests
{
    /// <summary>A client folder of the test's own and a Config over it, as Config.Load lays it out.</summary>
    static class Support
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "mul-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Config Config(string clientDir = null)
        {
            PlatformServices.Override(new WindowsPlatform());
            clientDir = clientDir ?? TempDir();
            var cfg = new Config
            {
                ExeDir = clientDir,
                ClientDir = clientDir,
                ResourceDir = Path.Combine(clientDir, "Data", "launcher"),
                Ini = Ini.Parse(""),
                User = Ini.Parse(""),
            };
            cfg.DataDir = Path.Combine(cfg.ResourceDir, "cache");
            Directory.CreateDirectory(cfg.DataDir);
            cfg.Servers.Add(new ServerEntry { Name = "Original", Host = "127.0.0.1", Port = 1, Args = "" });
            cfg.Languages.Add("English"); cfg.Languages.Add("Russian");
            cfg.ClientLanguages.Add(new ClientLang { Name = "English", Code = "Eng" });
            cfg.CheckOnStart = false;
            return cfg;
        }
    }
}
