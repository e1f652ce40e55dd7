/*
 * Tests the core building blocks: INI parsing, saving and section merging, the static log's
 * buffering and folder switching, and the server clock's correction from an HTTP Date header. Each
 * test makes its own data or temporary folders through Support, so results do not depend on
 * earlier runs.
 */
using System;
using System.IO;
using System.Linq;
using MuLauncher.Core;
using Xunit;

namespace Launcher.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void IniParsesSectionsAndKeysWithoutCaseAndKeepsFileOrder()
        {
            // The input mixes a comment line, spaces and a trailing space around a value, a
            // lowercase section name and a non-numeric value, so each assert below checks one
            // parsing rule.
            var ini = Ini.Parse("; comment\n[Nav]\nsite = Site|home|https://a/ \nRank=Rankings|rank|https://b/\n[update]\nThreads=8\nAuto=yes\nBad=abc\n");
            // Items is asked for "NAV" yet returns the keys with their written case, in file
            // order.
            Assert.Equal(new[] { "site", "Rank" }, ini.Items("NAV").Select(kv => kv.Key).ToArray());
            Assert.Equal("Site|home|https://a/", ini.Get("nav", "SITE", ""));
            Assert.Equal(8, ini.GetInt("Update", "threads", 1));
            // "abc" is not an integer, so GetInt falls back to the given default of 3.
            Assert.Equal(3, ini.GetInt("Update", "Bad", 3));
            // The test expects "yes" to read as true.
            Assert.True(ini.GetBool("Update", "auto", false));
            Assert.Equal("def", ini.Get("None", "x", "def"));
        }

        [Fact]
        public void IniRoundTripsSetValuesThroughSaveAndLoad()
        {
            string dir = Support.TempDir(), path = Path.Combine(dir, "user.ini");
            // A missing file loads as an empty Ini rather than throwing.
            Assert.Empty(Ini.Load(path).Sections);              // first run: no file yet
            var ini = Ini.Parse("");
            ini.Set("Game", "Windowed", false);
            ini.Set("Game", "ColorDepth", 16);
            ini.Set("Slots", "1", "Main = alt");
            ini.Save(path);
            var back = Ini.Load(path);
            Assert.False(back.GetBool("game", "windowed", true));
            Assert.Equal(16, back.GetInt("Game", "ColorDepth", 32));
            Assert.Equal("Main = alt", back.Get("Slots", "1", ""));

            var game = Ini.Parse("[Video]\nFps=60\n");          // a game's file read without sections
            // An empty section name writes the key at the very top of the file, before any header,
            // ending in CRLF and with no "[]" line.
            game.Set("", "Resolution", 2);
            game.Save(path);
            string text = File.ReadAllText(path);
            Assert.StartsWith("Resolution=2\r\n", text);
            Assert.DoesNotContain("[]", text);
            Assert.Equal("60", Ini.Load(path).Get("Video", "Fps", ""));
        }

        [Fact]
        public void IniMergesOnlyNamedSectionsAndRemovesWholeSections()
        {
            var baseIni = Ini.Parse("[UI]\nA=1\n[Update]\nManifestUrl=https://x/\n[Servers]\ns1=One\n");
            // The dev Update section differs but is not in the merge list, so it must leave
            // ManifestUrl alone; "Nav" is named though neither file has it.
            var dev = Ini.Parse("[ui]\nA=2\nB=3\n[Update]\nManifestUrl=https://evil/\n");
            baseIni.MergeSections(dev, new[] { "UI", "Nav" });
            Assert.Equal("2", baseIni.Get("UI", "A", ""));
            Assert.Equal("3", baseIni.Get("UI", "B", ""));
            Assert.Equal("https://x/", baseIni.Get("Update", "ManifestUrl", ""));
            // Removal matches the section name without regard to case.
            baseIni.RemoveSection("SERVERS");
            Assert.DoesNotContain("Servers", baseIni.Sections);
        }

        [Fact]
        public void LogKeepsLinesBeforeInitAndSwitchesFolders()
        {
            string a = Support.TempDir(), b = Support.TempDir();
            // Log is static and shared, so a unique marker tells this test's lines apart from any
            // others.
            string marker = Guid.NewGuid().ToString("N");
            // Written before any Init, this line is still expected in the first folder's file.
            Log.Info("before " + marker);
            Log.Init(a);
            Log.Error("failed " + marker, new InvalidOperationException("boom"));
            // After a second Init, new lines go only to folder b.
            Log.Init(b);
            Log.Warn("after " + marker);
            string first = File.ReadAllText(Path.Combine(a, "launcher.log"));
            Assert.Contains("before " + marker, first);
            Assert.Contains("boom", first);
            Assert.DoesNotContain("after " + marker, first);
            Assert.Contains("after " + marker, File.ReadAllText(Path.Combine(b, "launcher.log")));
        }

        [Fact]
        public void ServerClockFollowsTheServersDateCorrectedForHalfTheRoundTrip()
        {
            // An offset of hours and minutes makes any failure to follow the server's clock
            // obvious.
            DateTime server = DateTime.UtcNow.AddHours(3).AddMinutes(7);
            // The "r" format is the RFC 1123 form of an HTTP Date header; half the 2 s round trip,
            // 1 s, is expected to be added.
            ServerClock.FromHttpDate(server.ToString("r"), TimeSpan.FromSeconds(2));
            Assert.True(ServerClock.Measured);
            double diff = (ServerClock.Now.ToUniversalTime() - server).TotalSeconds;
            Assert.InRange(diff, 0, 3);     // +1 s of the round trip, and the Date header's whole seconds
            // An unparsable date keeps the earlier measurement, as the range check after it shows.
            ServerClock.FromHttpDate("not a date", TimeSpan.Zero);
            Assert.InRange((ServerClock.Now.ToUniversalTime() - server).TotalSeconds, 0, 3);
        }
    }
}
