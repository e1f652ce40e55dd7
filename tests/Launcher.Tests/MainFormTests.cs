/*
 * Drives the launcher's main window end to end. Each test builds a Config over its own temporary
 * client folder, opens the form, and reaches private fields and handlers by reflection through
 * Get, Set and Call. Pump runs the WinForms message loop on the test thread, so timers and work
 * marshalled back to the form are processed while a test waits on a condition. DialogCloser uses
 * the same loop to dismiss modal dialogs and record their titles. Tests assert on the status key,
 * not the translated text, and several replace _manifest before a start so the test fixes the
 * block list and verify entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using MuLauncher.Core;
using MuLauncher.UI;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>The window as the program builds it, driven through its own handlers.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Instance members of either visibility; without Instance, GetField and GetMethod would
        /// find nothing.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// GetType() is the runtime type, so a private field declared only on a base class is not
        /// found; a wrong name returns null and fails with NullReferenceException, not a clear
        /// message.
        /// </summary>
        internal static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }
        internal static void Set(object o, string field, object v) { o.GetType().GetField(field, Any).SetValue(o, v); }
        /// <summary>
        /// GetMethod throws AmbiguousMatchException if the name is overloaded. An exception inside
        /// the handler arrives wrapped in TargetInvocationException.
        /// </summary>
        internal static object Call(object o, string method, params object[] args) { return o.GetType().GetMethod(method, Any).Invoke(o, args); }

        /// <summary>Runs the UI until done() or the time is up.</summary>
        internal static void Pump(Func<bool> done, int seconds = 20)
        {
            // The condition is checked before each pass, so a done() already true returns at once.
            // On timeout Pump returns quietly, and the caller's following Assert reports the
            // failure.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until && !done(); )
            {
                // Handles queued window messages, including WinForms timer ticks and
                // Invoke/BeginInvoke callbacks, which would otherwise never run while the test
                // thread blocks.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>Closes every modal dialog the window opens, remembering its title.</summary>
        sealed class DialogCloser : IDisposable
        {
            /// <summary>
            /// Titles in the order the dialogs were found, so a test can count dialogs and wait for
            /// the next one.
            /// </summary>
            public readonly List<string> Seen = new List<string>();
            /// <summary>
            /// A WinForms timer ticks on the UI thread only while a message loop runs: Pump's
            /// DoEvents, or the modal dialog's own loop once ShowDialog has started it.
            /// </summary>
            readonly Timer _t = new Timer { Interval = 100 };
            public DialogCloser(Form main)
            {
                _t.Tick += (s, e) =>
                {
                    // Copied with ToList because Close removes the form from OpenForms during the
                    // loop. The main window is skipped, and so is any non-modal form.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        if (f != main && f.Modal) { Seen.Add(f.Text); f.DialogResult = DialogResult.Cancel; f.Close(); }
                };
                _t.Start();
            }
            public void Dispose() { _t.Stop(); _t.Dispose(); }
        }

        static MainForm Open(Config cfg, bool preview = false)
        {
            // PreviewMode is set through the initializer, before Show, so the Load and Shown
            // handlers already see it.
            var form = new MainForm(cfg) { PreviewMode = preview };
            form.Show();
            // One pass of the message loop lets the Load and Shown handlers run before the test
            // touches the form.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// The language key of the current status (for example "done" or "ac_title"), so checks do
        /// not depend on the active language.
        /// </summary>
        static string Status(MainForm f) { return Get<string>(f, "_statusKey"); }

        // ---------------------------------------------------------------- the window and the update check

        [Fact]
        public void TheWindowRunsTheUpdateCheckAndPlacesTheFiles()
        {
            // 7 bytes, which matches the "size":7 declared in the manifest entry below.
            byte[] body = Encoding.UTF8.GetBytes("patched");
            using (var srv = new TestServer())
            {
                // The manifest names Data/new.txt, and the server hands it out under files/ plus
                // that path.
                var cfg = UpdaterTests.Publish(srv, "{\"version\":\"3\",\"files\":[{\"path\":\"Data/new.txt\",\"size\":7,\"sha256\":\"" + Hashing.BytesSha256(body) + "\"}]}");
                srv.Files["files/Data/new.txt"] = body;
                GameInstall.Into(cfg);
                // Support.Config turns this off. Only with it on does opening the form start the
                // update check.
                cfg.CheckOnStart = true;
                using (var form = Open(cfg))
                {
                    // The check runs in the background and reports back through the message loop,
                    // so it is pumped, not waited on.
                    Pump(() => Status(form) == "done");
                    Assert.Equal("done", Status(form));
                    Assert.Equal(body, File.ReadAllBytes(Path.Combine(cfg.ClientDir, "Data", "new.txt")));
                    Assert.Equal(LauncherState.Ready, Get<LauncherState>(form, "_state"));
                }
            }
        }

        [Fact]
        public void AnUnreachableUpdateServerLeavesTheGameStartable()
        {
            var cfg = Support.Config();
            GameInstall.Into(cfg);
            // FreePort closes its listener before returning, so nothing answers on this port and
            // the manifest request fails to connect.
            cfg.ManifestUrl = "http://127.0.0.1:" + StandIn.FreePort() + "/manifest.win64.json";
            cfg.CheckOnStart = true;
            using (var form = Open(cfg))
            {
                // 40 seconds leaves room for the update path to try again before giving up with
                // no_manifest.
                Pump(() => Status(form) == "no_manifest", 40);
                Assert.Equal("no_manifest", Status(form));
                // A failed update check must not disable starting the game already installed.
                Assert.True(Get<BottomBar>(form, "_bottom").BtnStart.Enabled);
            }
        }

        // ---------------------------------------------------------------- the game start and the watch

        [Fact]
        public void ABlockingFindRefusesTheStart()
        {
            var cfg = Support.Config();
            GameInstall.Into(cfg);
            var m = new Manifest();
            // Matched against running process names, so the sleep started below counts as a find.
            m.BlockProcesses.Add("sleep");
            using (var sleep = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (var form = Open(cfg))
            using (var closer = new DialogCloser(form))
            {
                Set(form, "_manifest", m);
                // Invoked directly instead of clicking the button. The refusal arrives as a modal
                // dialog, which DialogCloser closes and records.
                Call(form, "StartClicked");
                Pump(() => closer.Seen.Count > 0);
                // Killed before the asserts, so a failing assert does not leave the process
                // running.
                sleep.Kill();
                Assert.Equal(new[] { Lang.T("ac_title") }, closer.Seen.ToArray());
                // No client is started when the start is refused.
                Assert.Equal(0, Get<GameSession>(form, "_session").Clients.Count);
                Assert.Equal("ac_title", Status(form));

                m.BlockProcesses.Clear();                   // the reference client: the status names what differs
                // 5 bytes of "local" against the declared size 9 of "reference", so the verify
                // entry fails without even comparing hashes.
                File.WriteAllText(Path.Combine(cfg.ClientDir, "main.dat"), "local");
                m.Verify.Add(new CheckFile { Path = "main.dat", Size = 9, Sha256 = Hashing.BytesSha256(Encoding.UTF8.GetBytes("reference")) });
                Call(form, "StartClicked");
                // Waits for a second dialog; the first is already in Seen.
                Pump(() => closer.Seen.Count > 1);
                Assert.Equal("verify_broken", Status(form));
                // The status arguments carry the path of the file that did not match.
                Assert.Equal(new object[] { "main.dat" }, Get<object[]>(form, "_statusArgs"));
                Assert.Equal(0, Get<GameSession>(form, "_session").Clients.Count);
            }
        }

        [Fact]
        public void TheWatchClosesTheGameCountsAStrikeAndReportsIt()
        {
            byte[] key;
            var cfg = AntiCheatTests.Keyed(out key);
            GameInstall.Into(cfg);
            // Strikes persist per Config, so the count is reset first to make the single strike
            // below read as 1, and reset again at the end.
            Strikes.Reset(cfg);
            cfg.AfterStart = "stay";
            using (var srv = new TestServer())
            using (var form = Open(cfg))
            using (var closer = new DialogCloser(form))
            {
                // Set after the form opens; the report taken on a find reads the URL at that time.
                cfg.ReportUrl = srv.Base + "api/report";
                var m = new Manifest();
                Set(form, "_manifest", m);
                Call(form, "StartClicked");
                var session = Get<GameSession>(form, "_session");
                // One live client is the launched game after the start check passed.
                Pump(() => session.AliveCount == 1);
                Assert.Equal("playing", Status(form));
                // Waits for the started game's record and deletes it, so it does not linger in the
                // client folder.
                GameInstall.Record(cfg);

                using (var sleep = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
                {
                    m.BlockProcesses.Add("sleep");
                    // Called directly and synchronously. By the time it returns, the game is
                    // closed and the strike counted, as the next two asserts show, while the
                    // report and dialog follow through the message loop.
                    form.Watch();
                    sleep.Kill();
                }
                Assert.Equal(0, session.AliveCount);
                Assert.Equal(1, Strikes.Get(cfg));
                // The report is posted to the TestServer in the background, and the dialog appears
                // through the message loop, so both are pumped for.
                Pump(() => srv.Posts.Any(x => x.Item1 == "api/report") && closer.Seen.Count > 0);
                // Single also checks that exactly one report was posted.
                Assert.Contains("\"blocked\":true", srv.Posts.Single(x => x.Item1 == "api/report").Item2);
                Assert.Equal(new[] { Lang.T("ac_title") }, closer.Seen.ToArray());
                // After the dialog closes, the status returns to ready within a few seconds.
                Pump(() => Status(form) == "ready", 5);
                Assert.Equal("ready", Status(form));
                Strikes.Reset(cfg);
            }
        }

        // ---------------------------------------------------------------- multi-client mode

        [Fact]
        public void MultiModeStartsClientsIntoSlotsAndFreesASlotWhenItsClientExits()
        {
            var cfg = Support.Config();
            GameInstall.Into(cfg);
            // Putting the only server in multi mode makes the form show the client slots panel.
            cfg.Servers[0].Mode = "multi";
            using (var form = Open(cfg))
            {
                var session = Get<GameSession>(form, "_session");
                var slots = Get<ClientSlotsPanel>(form, "_slots");
                Assert.True(slots.Visible);
                // StartClient takes the slot number. The repeated call below must not start a
                // second client for slot 1; the AliveCount of 1 checks that.
                Call(form, "StartClient", 1);
                Call(form, "StartClient", 1);               // a second click while its check runs
                Pump(() => session.AliveCount == 1);
                Assert.Equal(Lang.T("start_more"), Get<BottomBar>(form, "_bottom").BtnStart.Text);
                // Reading Handle creates the host panel's window if needed; its value appears in
                // the game's arguments as the parent window.
                string host = Get<Panel>(form, "_host").Handle.ToInt64().ToString();
                // The recorded command line carries -parentHWND with the host handle, followed by
                // "delayed".
                Assert.Contains("args: -parentHWND " + host + " delayed", GameInstall.Record(cfg));
                Call(form, "StartClient", 2);
                Pump(() => session.AliveCount == 2);
                // Deletes the second client's record so the next Record call waits for a fresh
                // one.
                GameInstall.Record(cfg);
                // Clients are kept in slot order, each with the number it was started into.
                Assert.Equal(new[] { 1, 2 }, session.Clients.Select(c => c.Number).ToArray());

                session.ByNumber(1).Process.Kill();
                // The form notices the exit on its own; 10 seconds covers the interval at which it
                // drops exited clients.
                Pump(() => session.Clients.Count == 1, 10);
                Assert.Null(session.ByNumber(1));
                Assert.NotNull(session.ByNumber(2));
                // Slot 2 is killed too, so no game process outlives the test.
                session.ByNumber(2).Process.Kill();
                Pump(() => session.Clients.Count == 0, 10);
            }
        }

        // ---------------------------------------------------------------- settings, language, servers

        [Fact]
        public void SavingTheSettingsWritesUserIniAndTheGamesSettingsAndReloadsTheLanguage()
        {
            // Lang is static and shared by all tests, so the finally block below switches back to
            // English even when an assert fails.
            var cfg = Support.Config();
            // The game's settings file and section, and the key names under which graphics and
            // window mode are written there.
            cfg.GameConfigFile = "Data/Game.ini"; cfg.GameConfigSection = "Game"; cfg.RegGraphics = "Graphics"; cfg.RegWindowMode = "WindowMode";
            cfg.Resolutions = new List<string> { "1280x768", "1366x768" };
            // Language files are read from lang beside ExeDir; ru.ini gives the start button its
            // text after the switch.
            Directory.CreateDirectory(Path.Combine(cfg.ExeDir, "lang"));
            File.WriteAllText(Path.Combine(cfg.ExeDir, "lang", "ru.ini"), "[Strings]\nstart=В бой\n");
            using (var form = Open(cfg))
            try
            {
                // The settings open as an overlay control inside the main window, not as a
                // separate form, so DialogCloser is not needed.
                form.OpenSettingsWindow();
                var overlay = form.Controls.OfType<SettingsOverlay>().Single();
                Assert.True(overlay.Visible);
                var res = Get<FlatCombo>(overlay, "_res");
                var press = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
                Call(res, "OnMouseDown", press);
                var list = Get<Form>(res, "_popup");
                Assert.True(list.Visible);
                Call(list, "OnDeactivate", EventArgs.Empty);          // a press on the combo takes the list's activation first,
                Call(res, "OnMouseDown", press);                       // then closes it rather than opening it again
                Assert.Same(list, Get<Form>(res, "_popup"));
                Assert.False(list.Visible);
                res.SelectedItem = "1366x768";
                Get<FlatCombo>(overlay, "_gfx").SelectedItem = "Low";
                Get<FlatCheck>(overlay, "_windowed").SetChecked(false);
                // The display name "Russian" is picked; the saved code below is "ru".
                Get<FlatCombo>(overlay, "_lang").SelectedItem = "Russian";
                // Close(true) saves and hides the overlay; the asserts below check what it wrote.
                Call(overlay, "Close", true);

                // User choices go to user.ini in DataDir, the resolution and graphics under Game
                // and the language under Launcher.
                var user = Ini.Load(Path.Combine(cfg.DataDir, "user.ini"));
                Assert.Equal("1366x768", user.Get("Game", "Resolution", ""));
                Assert.Equal("Low", user.Get("Game", "Graphics", ""));
                Assert.Equal("ru", user.Get("Launcher", "Language", ""));
                // The game's own file receives graphics and window mode under the key names set in
                // cfg.RegGraphics and cfg.RegWindowMode.
                var game = Ini.Load(Path.Combine(cfg.ClientDir, "Data", "Game.ini"));
                Assert.Equal("Low", game.Get("Game", "Graphics", ""));
                // The windowed box was cleared, so the window mode written is "0".
                Assert.Equal("0", game.Get("Game", "WindowMode", ""));
                Assert.Equal("ru", Lang.Code);
                Assert.Equal("В бой", Get<BottomBar>(form, "_bottom").BtnStart.Text);     // lang/ru.ini beside the launcher
                Assert.False(overlay.Visible);
            }
            finally { Lang.Use("en", cfg.ExeDir); }
        }

        [Fact]
        public void AServerOfTheOtherModeIsRefusedWhileAClientRuns()
        {
            var cfg = Support.Config();
            GameInstall.Into(cfg);
            cfg.Servers.Add(new ServerEntry { Name = "Multi", Host = "127.0.0.1", Port = 1, Args = "", Mode = "multi" });
            // With preview set, the server's mode is taken from the list entry picked in the
            // server combo.
            using (var form = Open(cfg, preview: true))     // no mode choice: this test picks through the server list
            {
                var session = Get<GameSession>(form, "_session");
                // Started outside the form with no parent window (IntPtr.Zero), yet the form's
                // session sees it as a running single-mode client.
                var client = session.Start(cfg, 1, IntPtr.Zero);
                GameInstall.Record(cfg);
                var combo = Get<BottomBar>(form, "_bottom").CmbServer;
                // Index 1 is the multi server added above; switching to it is refused while a
                // single-mode client runs.
                combo.SelectedIndex = 1;
                Assert.Equal("mode_locked", Status(form));
                Assert.Equal("Original", cfg.CurrentServer.Name);
                // The refused choice is rolled back, so the combo and CurrentServer stay on the
                // original server.
                Assert.Equal(0, combo.SelectedIndex);
                client.Process.Kill();
                client.Process.WaitForExit(5000);
                // Drops the exited client at once instead of waiting for the form's own check.
                Call(form, "ReapClients");
                // With no client running, the same choice is accepted and the slots panel for
                // multi mode appears.
                combo.SelectedIndex = 1;
                Assert.Equal("Multi", cfg.CurrentServer.Name);
                Assert.True(Get<ClientSlotsPanel>(form, "_slots").Visible);
            }
        }

        // ---------------------------------------------------------------- Discord and the server status

        [Fact]
        public void DiscordShowsTheRunningGameAndClearsItWhenTheGameCloses()
        {
            // A pipe name of its own, so parallel runs and an installed Discord client are not
            // reached by mistake.
            string prefix = "mul-test-" + Guid.NewGuid().ToString("N").Substring(0, 6) + "-";
            var cfg = Support.Config();
            GameInstall.Into(cfg);
            cfg.DiscordAppId = "4242";
            cfg.DiscordShowServer = true;
            string oldPrefix = DiscordPresence.PipePrefix;
            int oldRetry = DiscordPresence.RetryMs;
            // On Unix, .NET keeps named pipes as sockets at /tmp/CoreFxPipe_ plus the pipe name,
            // so the StandIn servers listen on the socket for the prefix's pipe 0.
            using (var srv = new StandIn("--discord-socket /tmp/CoreFxPipe_" + prefix + "0"))
            try
            {
                DiscordPresence.PipePrefix = prefix;
                DiscordPresence.RetryMs = 200;          // earlier windows found no Discord and wait to retry
                var session = new GameSession();
                // A session of its own, with no form, so presence is driven only by the explicit
                // Report calls.
                var c = session.Start(cfg, 1, IntPtr.Zero);
                GameInstall.Record(cfg);
                System.Threading.Thread.Sleep(1100);    // Report speaks at most once a second
                DiscordPresence.Report(cfg, session);
                // Waits until the StandIn servers have logged a SET_ACTIVITY frame and returns the
                // whole log.
                string log = srv.Log("discord.jsonl", "SET_ACTIVITY");
                Assert.Contains("\"client_id\": \"4242\"", log);
                // The activity is tied to the game's process id.
                Assert.Contains("\"pid\": " + c.Process.Id + ", \"activity\"", log);
                Assert.Contains("Original", log);
                c.Process.Kill();
                c.Process.WaitForExit(5000);
                // Removes the killed client, so the next Report sees no running game.
                session.DropExited();
                System.Threading.Thread.Sleep(1100);
                DiscordPresence.Report(cfg, session);
                // A frame holding only the pid, with no activity, clears what was shown for that
                // process.
                Assert.Contains("{\"pid\": " + c.Process.Id + "}", srv.Log("discord.jsonl", "{\"pid\": " + c.Process.Id + "}"));
            }
            finally
            {
                // Presence and its settings are static, so the connection is closed and the old
                // values put back for the other tests.
                DiscordPresence.Shutdown();
                DiscordPresence.PipePrefix = oldPrefix;
                DiscordPresence.RetryMs = oldRetry;
            }
        }

        [Fact]
        public void TheServerStatusProbeReadsOnlineAndOffline()
        {
            // Port 0 lets the OS pick a free port; the listener stays open so the probe finds the
            // server online.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var cfg = Support.Config();
            // The game's ini in the client folder is where the status probe reads its host and
            // port.
            File.WriteAllText(Path.Combine(cfg.ClientDir, "GalviVan.ini"), "ConnectServerHost=127.0.0.1\nConnectServerPort=" + ((IPEndPoint)l.LocalEndpoint).Port + "\n");
            using (var form = Open(cfg))
            {
                var bottom = Get<BottomBar>(form, "_bottom");
                Pump(() => bottom.OnlineState == 1);        // the poll the window starts when shown
                Assert.Equal(1, bottom.OnlineState);
                l.Stop();
                // After the listener stops, the next poll is forced, not waited for; it finds
                // nothing listening and the state turns to 2.
                Call(form, "Poll");
                Pump(() => bottom.OnlineState == 2);
                Assert.Equal(2, bottom.OnlineState);
            }
        }
    }
}
