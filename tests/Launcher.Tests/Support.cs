/*
 * Builds the fixtures every launcher test shares. TempDir makes a unique folder, and Config lays a
 * Config over one as the launcher would, with one server, two launcher languages and the update
 * check off. GameInstall copies the built test game into that folder and reads back the record the
 * game writes when started, deleting it so each start yields a fresh one.
 */
using System.Collections.Generic;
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
            // 10 hex characters of a new GUID make the folder name unique for each call.
            string d = Path.Combine(Path.GetTempPath(), "mul-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Config Config(string clientDir = null)
        {
            // Forces the Windows platform services on every call, whatever the host OS, for all
            // code that asks PlatformServices.
            PlatformServices.Override(new WindowsPlatform());
            clientDir = clientDir ?? TempDir();
            // Launcher and client share one folder, so files the launcher reads beside itself and
            // client files land together.
            var cfg = new Config
            {
                ExeDir = clientDir,
                ClientDir = clientDir,
                ResourceDir = Path.Combine(clientDir, "Data", "launcher"),
                Ini = Ini.Parse(""),
                User = Ini.Parse(""),
            };
            // DataDir (user.ini, caches) lies under ResourceDir, and is created here because
            // ResourceDir is not created on its own.
            cfg.DataDir = Path.Combine(cfg.ResourceDir, "cache");
            Directory.CreateDirectory(cfg.DataDir);
            // Port 1 on loopback, with no arguments; it is named "Original", which tests compare
            // against.
            cfg.Servers.Add(new ServerEntry { Name = "Original", Host = "127.0.0.1", Port = 1, Args = "" });
            cfg.Languages.Add("English"); cfg.Languages.Add("Russian");
            cfg.ClientLanguages.Add(new ClientLang { Name = "English", Code = "Eng" });
            // Off so that opening a form does not fetch a manifest; tests that need the check turn
            // it on.
            cfg.CheckOnStart = false;
            return cfg;
        }
    }
}

namespace Launcher.Tests
{
    /// <summary>The stand-in game (stubs/game) installed in a client folder, and what it wrote when started.</summary>
    static class GameInstall
    {
        public static string Exe(Config cfg) { return Path.Combine(cfg.ClientDir, "Data", "Bin", "Win64", "GalviVan.exe"); }

        public static void Into(Config cfg, string liveIni = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Exe(cfg)));
            // Copied from the test output folder, overwriting, so a test can install twice into
            // the same folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalviVan.exe"), Exe(cfg), true);
            Directory.CreateDirectory(cfg.ResourceDir);
            // live.ini is written even when empty, so the launcher always finds it.
            File.WriteAllText(Path.Combine(cfg.ResourceDir, "live.ini"), liveIni);
        }

        /// <summary>The record the stand-in game writes at start, once it is there.</summary>
        public static string Record(Config cfg, int seconds = 30)
        {
            string f = Path.Combine(Path.GetDirectoryName(Exe(cfg)), "GalviVan.run.txt");
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; System.Threading.Thread.Sleep(100))
                if (File.Exists(f)) { try { string s = File.ReadAllText(f); File.Delete(f); return s; } catch (IOException) { } }
            throw new TimeoutException("the stand-in game wrote no record");
        }
    }
}
