/*
 * Tests game launching on the current platform. Prepared installs a test game into a fresh config
 * with its own registry key. The tests apply settings, start the game through GameSession or the
 * launcher, and then check GameInstall.Record, which the asserts read as the arguments, working
 * folder and registry values the game was started with.
 */
using System;
using System.IO;
using Microsoft.Win32;
using MuLauncher.Core;
using MuLauncher.Core.Platform;
using Xunit;

namespace Launcher.Tests
{
    public class GameTests
    {
        static Config Prepared()
        {
            var cfg = Support.Config();
            // A new GUID subkey per call keeps tests from sharing registry values.
            string reg = @"Software\MulTest\" + Guid.NewGuid().ToString("N");
            GameInstall.Into(cfg, "[GameRegistry]\nPath=" + reg + "\n[Game]\nConfigFile=Data/Config/Game.ini\nConfigSection=Game\n");
            cfg.RegPath = reg;
            cfg.RegResolution = "Resolution"; cfg.RegWindowMode = "WindowMode"; cfg.RegLang = "Lang"; cfg.RegGraphics = "Graphics";
            cfg.GameConfigFile = "Data/Config/Game.ini"; cfg.GameConfigSection = "Game";
            return cfg;
        }

        [Fact]
        public void SettingsThenStartRunTheGameWithItsArgumentsAndTheSessionTracksIt()
        {
            var cfg = Prepared();
            // The expected registry Resolution of 2 for "1280x720" shows the index counts the
            // empty entry, so it is the position in the list.
            cfg.Resolutions = new System.Collections.Generic.List<string> { "800x600", "", "1280x720" };   // the client's list, index 1 missing
            cfg.UserResolution = "1280x720";
            cfg.UserWindowed = false;
            cfg.UserGraphics = "High";
            cfg.GameArgs = "-fast";
            cfg.Servers[0].Args = "/server:1";
            cfg.GameWorkDir = "Data";
            var launcher = PlatformServices.Current.Launcher;
            // Settings and graphics are written before Start so the game sees them.
            launcher.ApplySettings(cfg);
            launcher.ApplyGraphics(cfg);

            var session = new GameSession();
            // Game number 1 takes its server arguments from Servers[0].
            GameClient c = session.Start(cfg, 1, IntPtr.Zero);
            string rec = GameInstall.Record(cfg);
            // The general game arguments come first, then the server's, joined by one space.
            Assert.Contains("args: -fast /server:1" + Environment.NewLine, rec);
            // The working folder is resolved under ClientDir.
            Assert.Contains("workdir: " + Path.Combine(cfg.ClientDir, "Data") + Environment.NewLine, rec);
            Assert.Contains("registry Resolution = 2", rec);
            // UserWindowed false is stored as WindowMode 0.
            Assert.Contains("registry WindowMode = 0", rec);
            // The registry gets the code "Eng", while Game.ini gets "English".
            Assert.Contains("registry Lang = Eng", rec);
            Assert.Contains("registry Graphics = High", rec);
            var game = Ini.Load(Path.Combine(cfg.ClientDir, "Data", "Config", "Game.ini"));
            Assert.Equal("English", game.Get("Game", "Language", ""));
            Assert.Equal("2", game.Get("Game", "Resolution", ""));
            Assert.Equal("", game.Get("Game", "Lang", ""));          // the code goes to the registry only
            Assert.Equal(1, session.AliveCount);
            Assert.Same(c, session.ByNumber(1));

            // Waiting for the exit lets DropExited see the process as ended and return exactly
            // that one client.
            c.Process.Kill();
            c.Process.WaitForExit(10000);
            Assert.Single(session.DropExited());
            Assert.Equal(0, session.AliveCount);
            Assert.Null(session.ByNumber(1));
        }

        [Fact]
        public void TheEmbedArgumentsGoOnlyWithAHostAndClientEmbed()
        {
            var cfg = Prepared();
            var launcher = PlatformServices.Current.Launcher;
            cfg.UseClientEmbed = false;
            // 4242 stands for a non-zero host window, but with UseClientEmbed off no embed
            // arguments are added, so the args line is empty.
            using (var p = launcher.Start(cfg, (IntPtr)4242, 2))
            {
                Assert.Contains("args: " + Environment.NewLine, GameInstall.Record(cfg));
                try { p.Kill(); } catch (InvalidOperationException) { }     // it may have closed already
            }
        }

        [Fact]
        public void AMissingGameGivesAReadableError()
        {
            var cfg = Support.Config();
            // Without GameInstall.Into there is no client to start, so Start throws, with a
            // message that begins with the localized "no_client" text.
            var e = Assert.Throws<FileNotFoundException>(() => PlatformServices.Current.Launcher.Start(cfg, 0));
            Assert.StartsWith(Lang.T("no_client"), e.Message);
            // The client folder is still expected to be writable even though no game is installed.
            Assert.True(GameStarter.CanWriteToClientDir(cfg));
        }
    }
}
