using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using MuLauncher.Core;
using Xunit;

namespace Launcher.Tests
{
    public class AntiCheatTests
    {
        /// <summary>A config with the launcher key file, as the launcher ships it.</summary>
        internal static Config Keyed(out byte[] key)
        {
            var cfg = Support.Config();
            key = new byte[32];
            new Random().NextBytes(key);
            File.WriteAllText(Path.Combine(cfg.ResourceDir, LauncherKeyStore.FileName), Convert.ToBase64String(key));
            return cfg;
        }

        [Fact]
        public void ModifiedFilesBlockTheStartAndDescribeNamesThem()
        {
            var cfg = Support.Config();
            File.WriteAllText(Path.Combine(cfg.ClientDir, "size.dat"), "12345");
            File.WriteAllText(Path.Combine(cfg.ClientDir, "hash.dat"), "abcde");
            File.WriteAllText(Path.Combine(cfg.ClientDir, "good.dat"), "fine");
            string good = Hashing.BytesSha256(Encoding.ASCII.GetBytes("fine"));
            var m = new Manifest();
            m.Check.Add(new CheckFile { Path = "gone.dat", Size = 1, Sha256 = good });
            m.Check.Add(new CheckFile { Path = "size.dat", Size = 9, Sha256 = good });
            m.Check.Add(new CheckFile { Path = "hash.dat", Size = 5, Sha256 = good });
            m.Check.Add(new CheckFile { Path = "good.dat", Size = 4, Sha256 = good });
            var probs = AntiCheat.CheckBeforeLaunch(cfg, m, CancellationToken.None);
            var blocking = AntiCheat.Blocking(probs);
            Assert.Equal(new[] { "gone.dat", "size.dat", "hash.dat" }, blocking.Select(p => p.What).ToArray());
            string d = AntiCheat.Describe(blocking);
            Assert.Contains(Lang.T("ac_files"), d);
            Assert.Contains("size.dat — " + Lang.T("ac_size", 5, 9), d);
            Assert.Contains("gone.dat — " + Lang.T("ac_missing"), d);
        }

        [Fact]
        public void ARunningProcessOnTheBlockListBlocksAndOnTheWarnListWarns()
        {
            var cfg = Support.Config();
            using (var p = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    var m = new Manifest();
                    m.BlockProcesses.Add("slee");
                    var block = AntiCheat.ScanProcesses(cfg, m).Single(x => x.What == "sleep");
                    Assert.Equal(CheatProblem.Level.Block, block.Severity);
                    m.BlockProcesses.Clear();
                    m.WarnProcesses.Add("sleep");
                    var warn = AntiCheat.ScanProcesses(cfg, m).Single(x => x.What == "sleep");
                    Assert.Equal(CheatProblem.Level.Warn, warn.Severity);
                    Assert.Empty(AntiCheat.Blocking(new[] { warn }));
                }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void StrikesCountAcrossReloadsAndAHandEditedCountIsNotBelieved()
        {
            byte[] key;
            var cfg = Keyed(out key);
            Strikes.Reset(cfg);
            Assert.Equal(1, Strikes.Add(cfg, "test"));
            Assert.Equal(2, Strikes.Add(cfg, "test"));
            File.Delete(Path.Combine(cfg.DataDir, "ac.dat"));        // one store gone: the other keeps the count
            Assert.Equal(2, Strikes.Get(cfg));
            Assert.Equal(3, Strikes.Add(cfg, "test"));
            string bad = "0|" + Convert.ToBase64String(new byte[32]);
            File.WriteAllText(Path.Combine(cfg.DataDir, "ac.dat"), bad);
            Assert.Equal(3, Strikes.Get(cfg));                         // the larger wins
            using (var k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Webzen\Mu2\Launch"))
                k.SetValue("Strikes", 0, RegistryValueKind.DWord);      // zeroed by hand
            File.WriteAllText(Path.Combine(cfg.DataDir, "ac.dat"), "9|" + Convert.ToBase64String(new byte[32]));
            Assert.Equal(1, Strikes.Get(cfg));                         // a forged count reads as one strike
            Strikes.Add(cfg, "test");
            Assert.Equal(3, Strikes.Add(cfg, "test"));
            using (var k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Webzen\Mu2\Launch"))
            { k.SetValue("Strikes", 2, RegistryValueKind.DWord); k.DeleteValue("StrikesSign"); }
            File.WriteAllText(Path.Combine(cfg.DataDir, "ac.dat"), "2|");
            Assert.Equal(1, Strikes.Get(cfg));                         // lowered with the signature dropped: forged too
            Strikes.Reset(cfg);
        }

        [Fact]
        public void UnlockRefusesMalformedForgedAndExpiredCodes()
        {
            byte[] key;
            var cfg = Keyed(out key);
            cfg.PublicKey = "";
            Assert.Equal(Unlock.Result.NoKey, Unlock.TryApply(cfg, "20991231.AAAA"));
            cfg.PublicKey = Config.BuiltInPublicKey;
            Assert.Equal(Unlock.Result.Invalid, Unlock.TryApply(cfg, "not a code"));
            Assert.Equal(Unlock.Result.Invalid, Unlock.TryApply(cfg, "2099123.AAAA"));
            Assert.Equal(Unlock.Result.Invalid, Unlock.TryApply(cfg, "20991231." + Convert.ToBase64String(new byte[256])));
            // An old code, signed for this computer by a key of the test's own: the date refuses it.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                cfg.PublicKey = rsa.ToXmlString(false);
                string payload = "GALVIVAN-UNLOCK|" + Hwid.Get().ToUpperInvariant() + "|" + Strikes.UnlockNumber(cfg) + "|20200101";
                string sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256")));
                Assert.Equal(Unlock.Result.Expired, Unlock.TryApply(cfg, "20200101.\n" + sig));
            }
            Assert.StartsWith(Hwid.Get() + "-", Unlock.RequestCode(cfg));
        }

        [Fact]
        public void TheBeatReachesTheConnectServerUnderTheKeyAndFallsBackToTheSite()
        {
            byte[] key;
            var cfg = Keyed(out key);
            string keyFile = Path.Combine(cfg.ResourceDir, LauncherKeyStore.FileName);
            using (var srv = new StandIn("--key \"" + keyFile + "\""))
            {
                File.WriteAllText(Path.Combine(cfg.ClientDir, "GalviVan.ini"), "ConnectServerHost=127.0.0.1\nConnectServerPort=" + srv.CsPort + "\n");
                cfg.RefreshServerAddress(true);
                cfg.AliveUrl = srv.Base + "api/alive";
                cfg.ReportUrl = srv.Base + "api/report";
                LauncherAlive.Beat(cfg, 2);
                Assert.Contains("players=2 accepted", srv.Log("connectserver.log", "accepted"));

                CheatReport.Send(cfg, "sleep", 1, true);
                Assert.Contains("\"path\": \"/api/report\", \"valid_signature\": true", srv.Log("site.jsonl", "/api/report"));

                File.WriteAllText(keyFile, Convert.ToBase64String(new byte[32]));   // another key
                Thread.Sleep(500);
                LauncherAlive.Beat(cfg, 1);
                Assert.Contains("players=1 refused", srv.Log("connectserver.log", "refused"));
                Assert.Contains("/api/alive", srv.Log("site.jsonl", "/api/alive"));
            }
        }
    }
}
