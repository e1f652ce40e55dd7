using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MuLauncher.Core.Platform;

namespace MuLauncher.Core
{
    /// <summary>
    /// Configuration: built-in values, live.ini and user.ini. Urls, paths, colours, nav and the servers list.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Starts empty in Load. live.ini and the override file are merged into it, then Load
        /// copies its values into the fields.
        /// </summary>
        public Ini   Ini;                  // merged launcher settings
        /// <summary>
        /// Loaded from and saved to user.ini in DataDir.
        /// </summary>
        public Ini   User;                 // user.ini

        public string ExeDir;              // where the launcher lives
        public string ClientDir;           // client folder
        public string ResourceDir;         // launcher resources
        public string DataDir;             // launcher's own files (cache, state, logs)
        public bool   IsMasterClient;      // reference client: updates are not applied
        public bool   FullHashCheck;       // conservative mode: hash every file on every start
        public bool   Translocated;        // run from Gatekeeper's translocation mount
        public bool   GameAsAdmin;         // start the game elevated (Game/RunAsAdmin)
        public bool   DiscordShowServer;   // show the chosen server in Discord presence

        // Server address fallback when GalviVan.ini is absent, unreadable or has no ConnectServerHost.
        public const string FallbackServerHost = "203.0.113.10";
        public const int    FallbackServerPort = 44404;
        /// <summary>
        /// Looked for in ClientDir, else ExeDir.
        /// </summary>
        public const string GameIniName = "GalviVan.ini";

        private string _addrHost;
        private int    _addrPort;
        /// <summary>
        /// MinValue also marks a missing or unreadable file.
        /// </summary>
        private DateTime _addrStamp = DateTime.MinValue;
        private DateTime _addrChecked = DateTime.MinValue;

        // ---- live.ini: live data in the launcher's resources folder ----

        public const string LiveIniName = "live.ini";

        /// <summary>
        /// Sections `live.ini` replaces whole - instead of merging, the built-in section is
        /// dropped and only the entries from `live.ini` remain.
        /// Everything else from `live.ini` is merged key by key.
        /// </summary>
        private static readonly string[] LiveListSections = { "Servers", "Nav" };

        /// <summary>
        /// Keys `live.ini` may not set: the patch source, the signing keys and the client
        /// folder stay as built in.
        /// </summary>
        private static readonly string[][] NeverFromLiveIni =
        {
            new[] { "Update", "PublicKey" },
            new[] { "Update", "PublicKey2" },
            new[] { "Update", "ManifestUrl" },
            new[] { "Launcher", "ClientDir" },
        };

        /// <summary>Sections the developer override file may merge over the settings.</summary>
        private static readonly string[] EditableSections = { "UI", "Colors", "Nav", "Servers", "Banner", "Discord", "News" };

        /// <summary>
        /// Set only when the client's file yielded at least one entry.
        /// </summary>
        public bool ResolutionsFromClient;  // the supported resolutions came from the client's own file

        // ---- Built-in distribution settings ----
        // Compiled into the launcher so it finds its patch source and trusts its signing keys
        // with no config shipped beside it.
        public const string BuiltInManifestUrl =
            "https://www.patch.galvivan.example/manifest.json";
        /// <summary>
        /// When it is not empty, Load lets it replace any [Update] PublicKey.
        /// </summary>
        public const string BuiltInPublicKey =
            "<RSAKeyValue><Modulus>ya03+uFA955dHqH2cT7eVKDvfXgISYMTYxsbn0NQInL5xc6IBVadt4TBcJQ6M26sCZ7faxH+bJ3ADVEXwyyvkamsu+pR+Z7jirD3w8cmMRPRKetP9HY41448xMtWFhMHkNUK9zbKdhQcXdj9nFjF2zdyBEEsuCZ3WjjAoDrB9tbp1SPiXun0JKLAQjLqAQ7B+PvBj/WV7g0/W4i5yeUntkglPu+VOXI+kxUBTTmJNrIi52zTL7eNNdmekCwElUT7cLrANDx+ol38d88SmLMJiHCgZRTA03/AboUcn5Zn6cOh0t0w0PfPiBj+u+rORd12FfzrLwsC63MChpGACFz0JQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";  // primary key
        public const string BuiltInPublicKey2 =
            "";  // optional second key

        // ---------- launcher hotkeys: numpad keys ----------

        /// <summary>
        /// Modifier mask for the client hotkeys, in Win32 RegisterHotKey bits:
        /// alt=1, ctrl=2, shift=4, win=8.
        /// </summary>
        public uint HotkeyModifiers
        {
            get
            {
                // Win32 bits. For example, "ctrl+shift" gives 0x2 | 0x4 = 6. The match is by
                // substring, so "control" also counts as ctrl.
                uint m = 0;
                string s = (ClientHotkeyMods ?? "").ToLowerInvariant();
                if (s.Contains("alt")) m |= 0x1;
                if (s.Contains("ctrl") || s.Contains("control")) m |= 0x2;
                if (s.Contains("shift")) m |= 0x4;
                if (s.Contains("win")) m |= 0x8;
                // Any recognised modifier is used as it is. The defaults below apply only when
                // none is named.
                if (m != 0) return m;
                // bare numpad keys are bound without modifiers; any other key requires
                // the extra key so ordinary typing stays unblocked
                return UseNumpadHotkeys ? 0u : (0x1u | 0x2u); // default: Ctrl+Alt
            }
        }

        /// <summary>True when the hotkeys are numpad keys - displayed as "Num N".</summary>
        public bool UseNumpadHotkeys
        {
            // Load lowercases ClientHotkeyKeys, so this lowercase prefix also matches a configured
            // "Numpad".
            get { return (ClientHotkeyKeys ?? "").StartsWith("num"); }
        }

        /// <summary>Display name of the hotkey for client digit 1..9.</summary>
        public string HotkeyLabel(int digit)
        {
            // Modifiers are listed in the fixed order Ctrl, Alt, Shift, Win, whatever their order
            // in the setting. For example, "alt+ctrl" with numpad keys and digit 3 gives
            // "Ctrl+Alt+Num 3".
            List<string> mods = new List<string>();
            string s = (ClientHotkeyMods ?? "").ToLowerInvariant();
            if (s.Contains("ctrl") || s.Contains("control")) mods.Add("Ctrl");
            if (s.Contains("alt")) mods.Add("Alt");
            if (s.Contains("shift")) mods.Add("Shift");
            if (s.Contains("win")) mods.Add("Win");
            string key = UseNumpadHotkeys ? "Num " + digit.ToString(CultureInfo.InvariantCulture)
                                          : digit.ToString(CultureInfo.InvariantCulture);
            if (mods.Count == 0) return key;
            mods.Add(key);
            return string.Join("+", mods);
        }
        public string GameExeHere
        {
            get
            {
                // Windows and any other OS fall through to GameExe.
                switch (PlatformServices.Current.OS)
                {
                    case OSKind.MacOS: return GameExeMac;
                    case OSKind.Linux: return GameExeLinux;
                    default:           return GameExe;
                }
            }
        }
        public string NewsUrlLocalized
        {
            get
            {
                if (string.IsNullOrWhiteSpace(NewsUrl)) return NewsUrl;
                string code = Lang.CodeOf(UserLang);
                if (string.IsNullOrEmpty(code)) return NewsUrl;
                // Appends with '&' when the URL already has a query. For example, with code "de",
                // news.json becomes news.json?lang=de and news.json?v=2 becomes
                // news.json?v=2&lang=de.
                return NewsUrl + (NewsUrl.IndexOf('?') >= 0 ? "&" : "?") + "lang=" + Uri.EscapeDataString(code);
            }
        }

        public void RefreshServerAddress(bool force = false)
        {
            // no FileSystemWatcher: the file is polled on demand, at most every 5 seconds
            // unless forced, for launches and the settings page.
            DateTime now = DateTime.UtcNow;
            // _addrChecked starts at MinValue, so the first call always reads the file. After
            // that, calls within 5 seconds return at once unless forced.
            if (!force && (now - _addrChecked).TotalSeconds < 5) return;
            _addrChecked = now;
            // The file is looked for in ClientDir, else ExeDir, else the current folder.
            string path = Path.Combine(ClientDir != null ? ClientDir : ExeDir != null ? ExeDir : ".", GameIniName);
            DateTime stamp;
            try { stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch { stamp = DateTime.MinValue; }
            // Skips the re-read when the file's timestamp is unchanged and an address is already
            // stored. A file that stays missing keeps MinValue, so it is not re-read either.
            if (!force && stamp == _addrStamp && _addrHost != null) return;
            _addrStamp = stamp;

            string host = null; int port = 0;
            if (stamp != DateTime.MinValue)
            {
                try
                {
                    foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string l = raw.Trim();
                        // Section headers are skipped, so the keys are matched in any section. A
                        // later line overrides an earlier one.
                        if (l.Length == 0 || l[0] == ';' || l[0] == '#' || l[0] == '[') continue;
                        int eq = l.IndexOf('=');
                        // Skips lines with no '=' or with an empty key.
                        if (eq <= 0) continue;
                        string k = l.Substring(0, eq).Trim(), v = l.Substring(eq + 1).Trim();
                        // A non-numeric ConnectServerPort leaves port at 0 through TryParse, and
                        // the fallback below then applies.
                        if (string.Equals(k, "ConnectServerHost", StringComparison.OrdinalIgnoreCase)) host = v;
                        else if (string.Equals(k, "ConnectServerPort", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("GalviVan.ini not read: " + ex.Message);
                    // A read error drops any host parsed so far, so the built-in host is used. A
                    // port that was already parsed is kept.
                    host = null;
                }
            }
            bool fallback = string.IsNullOrWhiteSpace(host);
            if (fallback) host = FallbackServerHost;
            // Only 1..65535 is accepted. Anything else, including a missing key, gives the
            // built-in port.
            if (port <= 0 || port > 65535) port = FallbackServerPort;

            // Logs only when the address changes, not on every poll.
            if (!string.Equals(host, _addrHost, StringComparison.OrdinalIgnoreCase) || port != _addrPort)
                Log.Info("server address " + host + ":" + port +
                         (fallback ? " (built in: GalviVan.ini missing or without ConnectServerHost)" : " (from GalviVan.ini)"));
            _addrHost = host;
            _addrPort = port;
            // Every server entry gets the same address, overwriting any host:port from [Servers]
            // or the built-in defaults, so the GalviVan.ini address always wins for all entries.
            foreach (ServerEntry s in Servers) { s.Host = host; s.Port = port; }
        }

        private static void ApplyLiveIni(Config cfg)
        {
            string path = Path.Combine(cfg.ResourceDir, LiveIniName);
            try
            {
                // A missing file leaves the ini as it is and is not an error.
                if (!File.Exists(path)) { Log.Info("live.ini: none, the built-in values stand"); return; }
                Ini live = Ini.Load(path);
                int n = 0;
                // The sections and items are copied to lists before the loop, so changes to
                // cfg.Ini do not affect the enumeration.
                foreach (string sec in live.Sections.ToList())
                {
                    // A list section is removed before its keys are set, so built-in entries whose
                    // keys live.ini does not repeat do not survive.
                    if (LiveListSections.Any(x => string.Equals(x, sec, StringComparison.OrdinalIgnoreCase)))
                        cfg.Ini.RemoveSection(sec);               // list sections replace the built-in section whole
                    foreach (KeyValuePair<string, string> kv in live.Items(sec).ToList())
                    {
                        // Blocked keys are skipped with a warning and are not counted in n.
                        if (NeverFromLiveIni.Any(f => string.Equals(f[0], sec, StringComparison.OrdinalIgnoreCase)
                                                   && string.Equals(f[1], kv.Key, StringComparison.OrdinalIgnoreCase)))
                        { Log.Warn("live.ini: [" + sec + "] " + kv.Key + " is ignored - it is built in only"); continue; }
                        cfg.Ini.Set(sec, kv.Key, kv.Value);
                        n++;
                    }
                }
                Log.Info("live.ini: " + n + " value(s) applied");
            }
            catch (Exception ex) { Log.Warn("live.ini not read, the built-in values stand: " + ex.Message); }
        }
        public string UserId
        {
            get { return User.Get("Game", "UserId", ""); }
            set { User.Set("Game", "UserId", value); }
        }
        /// <summary>
        /// True once the player has a resolution saved in the launcher's user.ini.
        /// </summary>
        public bool HasUserSettings
        {
            // Only the saved resolution is checked. Other saved choices do not count.
            get { return User.Get("Game", "Resolution", "") != ""; }
        }
        public string UserResolution
        {
            get
            {
                string v = User.Get("Game", "Resolution", "");
                // The order is the saved value, then the client's default, then 1024x768.
                if (v != "") return v;
                // the client's own default resolution, when its resolution list names one
                if (ClientDefaultResolution != "") return ClientDefaultResolution;
                return "1024x768";
            }
            set { User.Set("Game", "Resolution", value); }
        }
        public bool UserWindowed
        {
            get { return User.GetBool("Game", "Windowed", true); }
            set { User.Set("Game", "Windowed", value); }
        }
        public string UserClientLang
        {
            get { return User.Get("Game", "ClientLang", ""); }
            set { User.Set("Game", "ClientLang", value); }
        }
        public string SlotName(int slot)
        {
            // The slot number is written invariantly as the key, so slot 3 is stored under key "3"
            // in [Slots].
            return User.Get("Slots", slot.ToString(CultureInfo.InvariantCulture), "");
        }
        public void SetSlotName(int slot, string name)
        {
            User.Set("Slots", slot.ToString(CultureInfo.InvariantCulture), name ?? "");
        }

        public int UserColorDepth
        {
            get { return User.GetInt("Game", "ColorDepth", 32); }
            set { User.Set("Game", "ColorDepth", value); }
        }
        public bool UserSound
        {
            get { return User.GetBool("Game", "SoundEffects", true); }
            set { User.Set("Game", "SoundEffects", value); }
        }
        public bool UserMusic
        {
            get { return User.GetBool("Game", "Music", true); }
            set { User.Set("Game", "Music", value); }
        }
        public string UserGraphics
        {
            get { return User.Get("Game", "Graphics", "Medium"); }
            set { User.Set("Game", "Graphics", value); }
        }

        public string UserLang
        {
            // The default is read on each call, so it follows the DefaultLanguage loaded from
            // [UI].
            get { return User.Get("Launcher", "Language", DefaultLang); }
            set { User.Set("Launcher", "Language", value); }
        }
        public string UserServer
        {
            get { return User.Get("Launcher", "Server", ""); }
            set { User.Set("Launcher", "Server", value); }
        }
        public bool UserDiscordPresence
        {
            get { return User.GetBool("Launcher", "DiscordPresence", true); }
            set { User.Set("Launcher", "DiscordPresence", value); }
        }

        public static string Version
        {
            get { Version v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }

        /// <summary>
        /// user.ini, state.json and launcher.log once lived in .launcher/ inside the client
        /// folder. They move into the data folder, where everything else the launcher writes
        /// lives; files already there are not overwritten.
        /// </summary>
        private static void MigrateOldData(Config cfg)
        {
            try
            {
                string old = Path.Combine(cfg.ClientDir, ".launcher");
                if (!Directory.Exists(old)) return;
                foreach (string f in new[] { "user.ini", "state.json", "launcher.log" })
                {
                    string from = Path.Combine(old, f), to = Path.Combine(cfg.DataDir, f);
                    // An existing file in the data folder wins. A file skipped for that reason is
                    // removed with the old folder below.
                    if (File.Exists(from) && !File.Exists(to)) File.Move(from, to);
                }
                // Recursive delete. A failure leaves the folder in place and is not reported.
                try { Directory.Delete(old, true); } catch { /* keep it if something left there */ }
                Log.Info("настройки перенесены из .launcher в " + cfg.DataDir);
            }
            catch (Exception ex) { Log.Warn("перенос старых настроек не удался: " + ex.Message); }
        }

        /// <summary>
        /// Override file for testing: path from --devini or %GALVIVAN_LAUNCHER_INI%.
        /// Its editable sections are merged over the settings at load.
        /// </summary>
        private static Ini LoadDevIni()
        {
            try
            {
                string path = null;
                string[] args = Environment.GetCommandLineArgs();
                // Index 0 is the executable. The loop stops one short, so a trailing --devini with
                // no value is ignored.
                for (int i = 1; i < args.Length - 1; i++)
                    if (string.Equals(args[i], "--devini", StringComparison.OrdinalIgnoreCase)) { path = args[i + 1]; break; }
                // The command line takes precedence over the environment variable.
                if (string.IsNullOrEmpty(path))
                    path = Environment.GetEnvironmentVariable("GALVIVAN_LAUNCHER_INI");
                // A null result means no override is applied.
                if (string.IsNullOrEmpty(path)) return null;
                if (!File.Exists(path)) { Log.Warn("--devini: файла нет, " + path); return null; }
                Log.Info("--devini: настройки из " + path);
                return Ini.Load(path);
            }
            catch (Exception ex) { Log.Warn("--devini не прочитан: " + ex.Message); return null; }
        }

        /// <summary>Public name for the per-platform patch URL substitution.</summary>
        public static string PerPlatformUrl(string url)
        {
            return PerPlatform(url);
        }

        /// <summary>
        /// Each platform has its own manifest: a `.json` URL becomes `.&lt;patch id&gt;.json`.
        /// A URL that already carries the platform's id, or does not end in `.json`, is left as it is.
        /// </summary>
        private static string PerPlatform(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            if (!url.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return url;
            // For patch id P, manifest.json becomes manifest.P.json. Calling it again on the
            // result returns it unchanged.
            string suffix = PlatformServices.Current.PatchId;
            string head = url.Substring(0, url.Length - ".json".Length);
            // The check is case-insensitive, so an id already present in a different case is not
            // added twice.
            if (head.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase)) return url;
            return head + "." + suffix + ".json";
        }

        /// <summary>
        /// Folder holding the launcher executable.
        /// </summary>
        private static string ExeFolder() => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// The .app bundle a Contents/MacOS folder belongs to, or null when the folder is not
        /// inside one.
        /// </summary>
        public static string MacAppBundle(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            // Trailing separators are removed so that GetDirectoryName steps up from MacOS itself.
            // For example, /Applications/Game.app/Contents/MacOS/ gives /Applications/Game.app.
            string trimmed = dir.TrimEnd('/', '\\');
            // "MacOS" and "Contents" must match case exactly. Only ".app" is matched ignoring
            // case.
            if (!trimmed.EndsWith("MacOS", StringComparison.Ordinal)) return null;
            string contents = Path.GetDirectoryName(trimmed);
            if (contents == null || !contents.EndsWith("Contents", StringComparison.Ordinal)) return null;
            string app = Path.GetDirectoryName(contents);
            if (app == null || !app.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
            return app;
        }

        public static Config Load()
        {
            Config cfg = new Config();
            cfg.ExeDir = ExeFolder();
            // Matched with '/' separators only, as the macOS mount path has them.
            cfg.Translocated = cfg.ExeDir != null && cfg.ExeDir.IndexOf("/AppTranslocation/", StringComparison.Ordinal) >= 0;
            // Launcher resources live in Data/launcher beside the executable.
            cfg.ResourceDir = Path.GetFullPath(Path.Combine(cfg.ExeDir, "Data" + Path.DirectorySeparatorChar + "launcher"));
            // built-in settings first, live.ini from the resources folder on top of them,
            // then the developer override file.
            cfg.Ini = Ini.Parse("");
            // Needs ResourceDir, which is set just above.
            ApplyLiveIni(cfg);
            var dev = LoadDevIni();
            // Only the EditableSections are merged, so the override file cannot reach [Update] or
            // [Launcher].
            if (dev != null)
                cfg.Ini.MergeSections(dev, EditableSections);
            // live.ini cannot set this key. A relative value resolves against the exe folder, not
            // the current directory. The default "." is the exe folder itself.
            string cdir = cfg.Ini.Get("Launcher", "ClientDir", ".");
            cfg.ClientDir = Path.GetFullPath(Path.IsPathRooted(cdir) ? cdir : Path.Combine(cfg.ExeDir, cdir));
            cfg.DataDir = Path.Combine(cfg.ResourceDir, "cache");
            // Created before SkinCache, the migration and user.ini, all of which use this folder.
            Directory.CreateDirectory(cfg.DataDir);
            SkinCache.Attach(cfg);
            // Runs before user.ini is loaded so that a moved user.ini is the one read. It also
            // needs DataDir to exist.
            MigrateOldData(cfg);
            cfg.User = Ini.Load(Path.Combine(cfg.DataDir, "user.ini"));
            // a flag file in the resources folder makes this the reference client: the launcher
            // never applies updates to it.
            cfg.IsMasterClient = File.Exists(Path.Combine(cfg.ResourceDir, "master.flag"));
            if (cfg.IsMasterClient) Log.Info("эталонный клиент: обновления применяться не будут");

            Ini i = cfg.Ini;
            // Launcher
            cfg.Title                 = i.Get("Launcher", "Title", cfg.Title);
            cfg.Width                 = i.GetInt("Launcher", "Width", cfg.Width);
            cfg.Height                = i.GetInt("Launcher", "Height", cfg.Height);
            cfg.SelfUpdate            = i.GetBool("Launcher", "SelfUpdate", cfg.SelfUpdate);
            cfg.Elevate               = i.Get("Launcher", "Elevate", "auto").Trim().ToLowerInvariant();
            cfg.MultiClient           = i.GetBool("Launcher", "MultiClient", true);
            // Clamped to 1..5. For example, 0 becomes 1 and 9 becomes 5.
            cfg.MaxClients            = Math.Max(1, Math.Min(5, i.GetInt("Launcher", "MaxClients", 5)));
            cfg.ClientHotkeys         = i.GetBool("Launcher", "ClientHotkeys", true);
            // Lowercased so that the hotkey properties can match plain lowercase words.
            cfg.ClientHotkeyMods      = i.Get("Launcher", "ClientHotkeyMods", "ctrl").Trim().ToLowerInvariant();
            cfg.ClientHotkeyKeys      = i.Get("Launcher", "ClientHotkeyKeys", "numpad").Trim().ToLowerInvariant();
            cfg.ClientBarSolo         = i.GetBool("Launcher", "ClientBarSolo", true);
            cfg.EmbedClients          = i.GetBool("Launcher", "EmbedClients", cfg.EmbedClients);
            cfg.UseClientEmbed        = i.GetBool("Launcher", "ClientEmbed", cfg.UseClientEmbed);
            // Only lower bounds are applied. For example, EmbedWidth 800 becomes 1024, and larger
            // values pass unchanged.
            cfg.EmbedWidth            = Math.Max(1024, i.GetInt("Launcher", "EmbedWidth", 1280));
            cfg.EmbedHeight           = Math.Max(600, i.GetInt("Launcher", "EmbedHeight", 760));
            cfg.MultiMaxResolution    = i.Get("Launcher", "MultiMaxResolution", cfg.MultiMaxResolution);

            // Update
            cfg.ManifestUrl           = i.Get("Update", "ManifestUrl", "");
            cfg.Mirrors               = SplitList(i.Get("Update", "Mirrors", ""));
            // Clamped to 1..16. The field default of 16 is the top of that range.
            cfg.Threads               = Math.Max(1, Math.Min(16, i.GetInt("Update", "Threads", cfg.Threads)));
            cfg.CheckOnStart          = i.GetBool("Update", "CheckOnStart", true);
            cfg.AutoDownload          = i.GetBool("Update", "AutoDownload", true);
            cfg.PublicKey             = i.Get("Update", "PublicKey", "");
            cfg.PublicKey2            = i.Get("Update", "PublicKey2", "");
            cfg.FullHashCheck         = i.GetBool("Update", "FullHashCheck", false);
            cfg.FullClientUrl         = i.Get("Update", "FullClientUrl", cfg.FullClientUrl);
            cfg.FullFromPatch         = i.GetBool("Update", "FullFromPatch", true);
            // Built-in distribution settings (see the BuiltIn* constants above) take precedence
            // over config when set, so a release launcher runs with no config beside it:
            // patch source and signing keys come from the build itself.
            if (!string.IsNullOrEmpty(BuiltInManifestUrl))   cfg.ManifestUrl = BuiltInManifestUrl;
            if (!string.IsNullOrEmpty(BuiltInPublicKey))     cfg.PublicKey = BuiltInPublicKey;
            if (!string.IsNullOrEmpty(BuiltInPublicKey2))    cfg.PublicKey2 = BuiltInPublicKey2;
            // Runs after the built-in override so that the built-in manifest URL also gets the
            // platform id.
            cfg.ManifestUrl = PerPlatform(cfg.ManifestUrl);

            // Game
            cfg.GameExe               = i.Get("Game", "Exe", cfg.GameExe);
            cfg.GameExeLinux          = i.Get("Game", "ExeLinux", cfg.GameExeLinux);
            cfg.GameExeMac            = i.Get("Game", "ExeMac", cfg.GameExeMac);
            cfg.GameArgs              = i.Get("Game", "Args", cfg.GameArgs);
            cfg.GameEmbedArgs         = i.Get("Game", "EmbedArgs", cfg.GameEmbedArgs);
            cfg.GameWorkDir           = i.Get("Game", "WorkDir", "");
            cfg.GameAsAdmin           = i.GetBool("Game", "RunAsAdmin", false);
            // Lowercased but not trimmed.
            cfg.AfterStart            = i.Get("Game", "AfterStart", "close").ToLowerInvariant();

            // GameRegistry
            cfg.RegPath               = i.Get("GameRegistry", "Path", cfg.RegPath);
            cfg.RegId                 = i.Get("GameRegistry", "Id", cfg.RegId);
            cfg.RegResolution         = i.Get("GameRegistry", "Resolution", cfg.RegResolution);
            cfg.RegColorDepth         = i.Get("GameRegistry", "ColorDepth", cfg.RegColorDepth);
            cfg.RegWindowMode         = i.Get("GameRegistry", "WindowMode", cfg.RegWindowMode);
            cfg.RegSound              = i.Get("GameRegistry", "Sound", cfg.RegSound);
            cfg.RegMusic              = i.Get("GameRegistry", "Music", cfg.RegMusic);
            cfg.RegVolume             = i.Get("GameRegistry", "Volume", cfg.RegVolume);
            cfg.RegLang               = i.Get("GameRegistry", "Lang", cfg.RegLang);
            cfg.RegGraphics           = i.Get("GameRegistry", "Graphics", cfg.RegGraphics);
            cfg.GameConfigFile        = i.Get("Game", "ConfigFile", cfg.GameConfigFile);
            cfg.GameConfigSection     = i.Get("Game", "ConfigSection", cfg.GameConfigSection);

            // Bring the client folder to the platform's Bin layout; the reference client is left as it is.
            if (!cfg.IsMasterClient) BinLayout.Migrate(cfg, PlatformServices.Current.BinFolder);

            // Colors
            cfg.ColSidebar            = Hex(i, "Colors", "Sidebar",    cfg.ColSidebar);
            cfg.ColSidebarHover       = Hex(i, "Colors", "SidebarHover", cfg.ColSidebarHover);
            cfg.ColAccent             = Hex(i, "Colors", "Accent",     cfg.ColAccent);
            cfg.ColAccentHover        = Hex(i, "Colors", "AccentHover", cfg.ColAccentHover);
            cfg.ColBottom             = Hex(i, "Colors", "BottomBar",  cfg.ColBottom);
            cfg.ColText               = Hex(i, "Colors", "Text",       cfg.ColText);
            cfg.ColTextDark           = Hex(i, "Colors", "TextDark",   cfg.ColTextDark);
            cfg.ColBarTotal           = Hex(i, "Colors", "BarTotal",   cfg.ColBarTotal);
            cfg.ColBarFile            = Hex(i, "Colors", "BarFile",    cfg.ColBarFile);

            // UI
            cfg.Background            = i.Get("UI", "Background", cfg.Background);
            cfg.Logo                  = i.Get("UI", "Logo", cfg.Logo);
            cfg.ArtTitle              = i.Get("UI", "ArtTitle", cfg.ArtTitle);
            cfg.ArtSubtitle           = i.Get("UI", "ArtSubtitle", cfg.ArtSubtitle);
            // [UI] ArtText may hold \n for line breaks. See Unescape.
            cfg.ArtText               = Unescape(i.Get("UI", "ArtText", cfg.ArtText));

            // AntiCheat
            cfg.AntiCheatEnabled      = i.GetBool("AntiCheat", "Enabled", true);
            cfg.VerifyBeforeLaunch    = i.GetBool("AntiCheat", "VerifyBeforeLaunch", true);
            cfg.BlockProcesses        = SplitList(i.Get("AntiCheat", "BlockProcesses", ""));
            cfg.WarnProcesses         = SplitList(i.Get("AntiCheat", "WarnProcesses", ""));
            cfg.Watch                 = i.GetBool("AntiCheat", "Watch", true);
            // Lower bounds only. For example, WatchIntervalSec=1 becomes 3, a file interval of 10
            // becomes 30 and a scan interval of 2 becomes 5.
            cfg.WatchIntervalSec      = Math.Max(3, i.GetInt("AntiCheat", "WatchIntervalSec", 7));
            cfg.WatchFileIntervalSec  = Math.Max(30, i.GetInt("AntiCheat", "WatchFileIntervalSec", 120));
            cfg.MemoryScan            = i.GetBool("AntiCheat", "MemoryScan", true);
            cfg.MemoryScanIntervalSec = Math.Max(5, i.GetInt("AntiCheat", "MemoryScanIntervalSec", 12));
            cfg.WatchAction           = i.Get("AntiCheat", "WatchAction", cfg.WatchAction).Trim().ToLowerInvariant();
            // A negative value becomes 0.
            cfg.StrikesToBan          = Math.Max(0, i.GetInt("AntiCheat", "StrikesToBan", cfg.StrikesToBan));
            cfg.ReportUrl             = i.Get("AntiCheat", "ReportUrl", cfg.ReportUrl).Trim();
            cfg.AliveUrl              = i.Get("AntiCheat", "AliveUrl", cfg.AliveUrl).Trim();
            cfg.CloseGameWithLauncher = i.GetBool("AntiCheat", "CloseGameWithLauncher", true);

            // Discord
            cfg.DiscordInvite         = i.Get("Discord", "Invite", cfg.DiscordInvite);
            cfg.DiscordWidget         = i.Get("Discord", "WidgetUrl", cfg.DiscordWidget);
            cfg.DiscordAppId          = i.Get("Discord", "AppId", cfg.DiscordAppId).Trim();
            cfg.DiscordShowServer     = i.GetBool("Discord", "ShowServer", cfg.DiscordShowServer);
            cfg.DiscordDetails        = i.Get("Discord", "Details", cfg.DiscordDetails).Trim();
            cfg.DiscordState          = i.Get("Discord", "State", cfg.DiscordState).Trim();
            cfg.DiscordLargeImage     = i.Get("Discord", "LargeImage", cfg.DiscordLargeImage).Trim();

            // News and the banner under the launch button
            cfg.NewsUrl               = i.Get("News", "Url", cfg.NewsUrl);
            cfg.BannerImage           = i.Get("Banner", "Image", cfg.BannerImage);
            cfg.BannerUrl             = i.Get("Banner", "Url", cfg.BannerUrl);
            cfg.BannerCaption         = i.Get("Banner", "Caption", cfg.BannerCaption);

            // Radio
            cfg.RadioStations         = i.Get("Radio", "Stations", cfg.RadioStations).Trim();

            // Nav
            foreach (var kv in i.Items("Nav"))
            {
                // The value is Title|Icon|Url. Split always yields at least one part, so the title
                // is always taken from f[0]. For example, "Forum|chat" gives icon chat and an
                // empty URL.
                string[] f = kv.Value.Split('|');
                cfg.Nav.Add(new NavItem
                {
                    Key   = kv.Key,
                    Title = f.Length > 0 ? f[0].Trim() : kv.Key,
                    Icon  = f.Length > 1 ? f[1].Trim() : "home",
                    Url   = f.Length > 2 ? f[2].Trim() : ""
                });
            }
            // The defaults apply only when [Nav] has no entries, and they are copied so the static
            // array is never handed out.
            if (cfg.Nav.Count == 0)
                foreach (NavItem n in DefaultNav)
                    cfg.Nav.Add(new NavItem { Key = n.Key, Title = n.Title, Icon = n.Icon, Url = n.Url });

            // Servers
            foreach (var kv in i.Items("Servers"))
            {
                // The value is Name|host:port|args|mode. A port that does not parse stays 0. The
                // host and port are replaced by RefreshServerAddress below anyway.
                string[] f = kv.Value.Split('|');
                var s = new ServerEntry { Name = f[0].Trim(), Host = "", Port = 0, Args = "" };
                if (f.Length > 1)
                {
                    string[] hp = f[1].Trim().Split(':');
                    s.Host = hp[0].Trim();
                    if (hp.Length > 1) int.TryParse(hp[1].Trim(), out s.Port);
                }
                if (f.Length > 2) s.Args = f[2].Trim();
                if (f.Length > 3) s.Mode = f[3].Trim().ToLowerInvariant();
                cfg.Servers.Add(s);
            }
            // This guarantees Servers is never empty, which CurrentServer relies on for
            // Servers[0].
            if (cfg.Servers.Count == 0)
                foreach (ServerEntry s in DefaultServers)
                    cfg.Servers.Add(new ServerEntry { Name = s.Name, Host = s.Host, Port = s.Port, Args = s.Args, Mode = s.Mode });
            // Forced so the GalviVan.ini address is applied to every entry. It must run after
            // Servers is filled, including the default fallback.
            cfg.RefreshServerAddress(true);

            // ClientLanguages
            foreach (string token in SplitList(i.Get("Game", "ClientLanguages", "English|Eng")))
            {
                // Entries are separated by comma or semicolon, with '|' inside each one.
                // "English|Eng" gives the name English and the code Eng. With no code, the name is
                // used as the code.
                string[] f = token.Split('|');
                string nm = f[0].Trim();
                if (nm.Length == 0) continue;
                cfg.ClientLanguages.Add(new ClientLang { Name = nm, Code = f.Length > 1 ? f[1].Trim() : nm });
            }
            // This built-in list is replaced by the client's own list when its resolutions file
            // yields entries.
            cfg.Resolutions           = SplitList(i.Get("UI", "Resolutions", "800x600,1024x768,1152x864,1280x768,1280x800,1280x960,1280x1024,1366x768,1440x900,1600x900"));
            cfg.ResolutionsAllowed    = SplitList(i.Get("UI", "ResolutionsAllowed", "1280x768,1280x800,1366x768,1440x900,1600x900,1680x1050,1910x970,1920x1080"));
            cfg.Languages             = SplitList(i.Get("UI", "Languages", "English,Russian"));
            cfg.DefaultLang           = i.Get("UI", "DefaultLanguage", "en");
            // Read before LoadClientResolutions below, which uses it.
            cfg.ResolutionsFile       = i.Get("Game", "ResolutionsFile", cfg.ResolutionsFile);

            // The chooser offers what the client actually supports: its own resolution file is
            // the authority - the launcher's built-in list stays only as the fallback when the
            // client has no such file.
            LoadClientResolutions(cfg);

            return cfg;
        }

        public void SaveUser()
        {
            // Save errors are logged, not thrown.
            try { User.Save(Path.Combine(DataDir, "user.ini")); }
            catch (Exception ex) { Log.Error("не удалось сохранить user.ini", ex); }
        }
        public ServerEntry CurrentServer
        {
            get
            {
                // Polls GalviVan.ini, with the 5-second throttle.
                RefreshServerAddress(false);
                string name = UserServer;
                // An unknown or empty saved name falls back to the first server.
                return Servers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                       ?? Servers[0];
            }
        }

        /// <summary>
        /// Resolution options for the panel. In multi-client mode only wide modes are kept
        /// that fit the screen beside the rail and under the top bar and stay within
        /// MultiMaxResolution. If the filter leaves nothing, the allowed list is offered,
        /// and failing that the full list.
        /// </summary>
        public List<string> ResolutionsFor(bool multi, int screenW, int screenH, int railW, int topH)
        {
            var list = new List<string>();
            foreach (string r in Resolutions)
            {
                int w, h;
                if (!ParseResolution(r, out w, out h)) continue;
                if (!IsAllowedResolution(w, h)) continue;
                if (multi)
                {
                    // Keeps only modes with w/h of at least 1.5, in integers. For example,
                    // 1280x960 gives 12800 < 14400 and is dropped, while 1440x900 gives 14400 >=
                    // 13500 and is kept.
                    if (w * 10 < h * 15) continue;                       // grid needs width: narrower than 3:2 dropped
                    // the window must fit the screen beside the rail and under the top bar
                    if ((long)w + railW > screenW || (long)h + topH > screenH) continue;
                    int mw, mh;                                           // configured cap: MultiMaxResolution
                    // An unparseable MultiMaxResolution means no cap.
                    if (ParseResolution(MultiMaxResolution, out mw, out mh) && (w > mw || h > mh)) continue;
                }
                list.Add(r);
            }
            // Second pass: the allowed modes, without the multi-client filters.
            if (list.Count == 0)
                foreach (string r in Resolutions)
                {
                    int w, h;
                    if (ParseResolution(r, out w, out h) && IsAllowedResolution(w, h)) list.Add(r);
                }
            // Last pass: every parseable entry. The result is empty only if none parse.
            if (list.Count == 0)
                foreach (string r in Resolutions)
                {
                    int w, h;
                    if (ParseResolution(r, out w, out h)) list.Add(r);
                }
            return list;
        }

        public bool IsAllowedResolution(int w, int h)
        {
            // An empty allowed list means every resolution is allowed. Unparseable allowed entries
            // are skipped.
            if (ResolutionsAllowed.Count == 0) return true;
            foreach (string r in ResolutionsAllowed)
            {
                int aw, ah;
                if (!ParseResolution(r, out aw, out ah)) continue;
                if (aw == w && ah == h) return true;
            }
            return false;
        }

        /// <summary>
        /// The client's own supported-resolution list: `&lt;Resolution index="N" name="WxH"&gt;`
        /// entries in the client's resolutions file, placed by index (gaps stay empty).
        /// `default=` on `&lt;ResolutionsInfo&gt;` names the client's default resolution.
        /// </summary>
        private static void LoadClientResolutions(Config cfg)
        {
            try
            {
                // ResolutionsFile uses '/' and is relative to the client folder.
                string path = Path.Combine(cfg.ClientDir, cfg.ResolutionsFile.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) return;
                string xml = File.ReadAllText(path);
                SortedDictionary<int, string> found = new SortedDictionary<int, string>();
                // The index attribute must come before name. Spaces around the x are allowed, and
                // the result is normalised, so "1280 x 720" becomes "1280x720".
                foreach (Match m in Regex.Matches(xml, @"<Resolution\s+index\s*=\s*""(\d+)""\s+name\s*=\s*""(\d+)\s*x\s*(\d+)""", RegexOptions.IgnoreCase))
                {
                    // An index too large for int throws an OverflowException. The outer catch then
                    // leaves the built-in list in place.
                    int idx = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    // A repeated index keeps the last entry.
                    found[idx] = m.Groups[2].Value + "x" + m.Groups[3].Value;
                }
                // With no matching entries, the built-in list stays and ResolutionsFromClient
                // remains false.
                if (found.Count == 0) return;
                List<string> list = new List<string>();
                int max = 0;
                foreach (KeyValuePair<int, string> kv in found) max = Math.Max(max, kv.Key);
                // Gaps stay as empty strings so a list position equals the client's index. For
                // example, indices 0, 1 and 3 give [r0, r1, "", r3]. Empty entries never parse, so
                // they are never offered.
                for (int i = 0; i <= max; i++)
                {
                    string r;
                    list.Add(found.TryGetValue(i, out r) ? r : "");
                }
                cfg.Resolutions = list;
                cfg.ResolutionsFromClient = true;
                // the `default=` attribute names which list entry is the client's own startup resolution
                Match dm = Regex.Match(xml, @"<ResolutionsInfo[^>]*\bdefault\s*=\s*""(\d+)""", RegexOptions.IgnoreCase);
                if (dm.Success)
                {
                    int di = int.Parse(dm.Groups[1].Value, CultureInfo.InvariantCulture);
                    // The default index must fall inside the list and must not point at a gap.
                    if (di >= 0 && di < list.Count && list[di] != "") cfg.ClientDefaultResolution = list[di];
                }
                // Used only for the log line.
                List<string> shown = new List<string>();
                foreach (string r in list)
                {
                    int w, h;
                    if (ParseResolution(r, out w, out h) && cfg.IsAllowedResolution(w, h)) shown.Add(r);
                }
                Log.Info("список разрешений взят у клиента (" + cfg.ResolutionsFile + "): " + found.Count + " шт., предлагаем игроку: " + string.Join(", ", shown.ToArray()));
            }
            catch (Exception ex) { Log.Warn("не удалось прочитать список разрешений клиента: " + ex.Message); }
        }

        public static bool ParseResolution(string s, out int w, out int h)
        {
            w = 0; h = 0;
            // The 'x' is matched either way. For example, "1920X1080" gives 1920 and 1080.
            // "1280x720x2" and null both return false.
            string[] d = (s ?? "").ToLowerInvariant().Split('x');
            if (d.Length != 2) return false;
            return int.TryParse(d[0].Trim(), out w) && int.TryParse(d[1].Trim(), out h);
        }

        public ClientLang CurrentClientLang
        {
            get
            {
                if (ClientLanguages.Count == 0) return null;
                string name = UserClientLang;
                // The saved value may be a name or a code. An unknown value falls back to the
                // first language. The result is null only when the list is empty.
                return ClientLanguages.FirstOrDefault(x =>
                           string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(x.Code, name, StringComparison.OrdinalIgnoreCase))
                       ?? ClientLanguages[0];
            }
        }

        /// <summary>
        /// Reading CurrentServer also polls GalviVan.ini.
        /// </summary>
        public bool MultiMode { get { return MultiClient && CurrentServer.Multi; } }
        public bool EmbedMode { get { return MultiMode && EmbedClients; } }

        /// <summary>Image at a skin-relative path - the updater's copy, else the built-in folder, else the embedded copy.</summary>
        public string SkinPath(string rel)
        {
            // This is null for paths not under skin/.
            string u = UnderSkin(rel);
            // the updater's cached copy first
            string cached = SkinCache.Cached(u);
            if (cached != null) return cached;
            string disk = Resolve(rel);
            // The order is the updater's cache, then the disk path from Resolve, then the embedded
            // copy.
            if (disk != null && File.Exists(disk)) return disk;
            return EmbeddedSkinFor(rel);  // logo.png falls back to the copy baked into the exe
        }

        /// <summary>The part of a path below skin/, or null when the path is not under skin/.</summary>
        private static string UnderSkin(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            // Backslashes become '/', and a leading '/' is dropped. For example, \skin\bg\a.jpg
            // gives bg/a.jpg.
            string t = rel.Replace('\\', '/').TrimStart('/');
            return t.StartsWith("skin/", StringComparison.OrdinalIgnoreCase) ? t.Substring("skin/".Length) : null;
        }

        /// <summary>logo.png shipped inside the exe, when the skin folder has no logo of its own yet.</summary>
        private string EmbeddedSkinFor(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            string t = rel.Replace('\\', '/');
            int slash = t.LastIndexOf('/');
            // Only the file name is compared, so logo.png in any folder matches.
            if (slash >= 0) t = t.Substring(slash + 1);
            return t.Equals("logo.png", StringComparison.OrdinalIgnoreCase) ? EmbeddedSkin("logo.png") : null;
        }

        /// <summary>
        /// Unpacks a skin image embedded in the exe into the data folder's `embedded` folder
        /// and returns its path; null when there is no such resource or it cannot be written.
        /// </summary>
        public string EmbeddedSkin(string name)
        {
            try
            {
                // Falls back to the temp folder when DataDir is not set yet.
                string dir = Path.Combine(DataDir ?? Path.GetTempPath(), "embedded");
                string path = Path.Combine(dir, name);
                Assembly asm = Assembly.GetExecutingAssembly();
                string res = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(".embedded." + name, StringComparison.OrdinalIgnoreCase));
                if (res == null) return null;
                using (Stream src = asm.GetManifestResourceStream(res))
                {
                    if (src == null) return null;
                    // An existing file is reused when its length equals the resource's. The
                    // contents are not compared.
                    if (File.Exists(path) && new FileInfo(path).Length == src.Length) return path;
                    Directory.CreateDirectory(dir);
                    // Writes to a .part file and moves it into place, so no half-written image
                    // ever sits at the final path.
                    string part = path + ".part";
                    using (FileStream dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                        src.CopyTo(dst);
                    // File.Move on .NET Framework throws when the target exists, so the old copy
                    // is removed first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(part, path);
                }
                return path;
            }
            catch (Exception ex) { Log.Warn("встроенный скин не распакован: " + ex.Message); return null; }
        }

        /// <summary>
        /// The background for this run: a random image from the updater's skin cache, else
        /// from the first Background entry (comma or semicolon separated) that has images,
        /// else the copy embedded in the exe.
        /// </summary>
        public string PickBackground()
        {
            var files = new List<string>();
            // first the copies the updater keeps of the skin
            foreach (string spec in (Background ?? "").Split(new char[] { ',', ';' }))
            {
                // Entries not under skin/ have no cached copy and are handled in the second pass.
                string under = UnderSkin(spec.Trim());
                if (under == null) continue;
                try
                {
                    // A single cached file is used as it is. Otherwise the cached folder's images
                    // are taken.
                    string one = SkinCache.Cached(under);
                    if (one != null) { files.Add(one); continue; }
                    string dir = SkinCache.CachedDir(under);
                    if (dir != null) files.AddRange(Directory.GetFiles(dir).Where(IsImage));
                }
                catch (Exception ex) { Log.Warn("фон из кэша не прочитан: " + ex.Message); }
            }
            foreach (string spec in (Background ?? "").Split(new char[] { ',', ';' }))
            {
                // The disk is searched only when the cache gave no images.
                if (files.Count > 0) break;
                string s = spec.Trim();
                // Blank entries, such as from "a,,b", are skipped.
                if (s.Length == 0) continue;
                string p = Resolve(s);
                try
                {
                    if (Directory.Exists(p))
                        files.AddRange(Directory.GetFiles(p).Where(IsImage));
                    else if (File.Exists(p))
                        files.Add(p);
                }
                catch (Exception ex) { Log.Warn("фон не прочитан: " + ex.Message); }
            }
            // The embedded bg.jpg is the last resort. This is null if it cannot be unpacked.
            if (files.Count == 0)
            {
                // nothing on disk - take the copy shipped inside the exe so the launcher never starts
                // on a grey window when the skin/ folder is empty or could not be read
                return EmbeddedSkin("bg.jpg");
            }
            // Files from all entries are pooled into one list before a single random pick.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files[Rnd.Next(files.Count)];
        }

        private static bool IsImage(string f)
        {
            // Only these four extensions count, ignoring case.
            return f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase);
        }
        public string Resolve(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            // A rooted path is returned without any existence check.
            if (Path.IsPathRooted(rel)) return rel;
            string r = rel.Replace('/', Path.DirectorySeparatorChar);
            // The launcher files live in the resources folder. The exe folder is a fallback so a skin placed right beside the executable still resolves.
            string inRes = Path.Combine(ResourceDir ?? ExeDir, r);
            if (File.Exists(inRes) || Directory.Exists(inRes)) return inRes;
            // Returned even if it does not exist, so callers check for existence themselves.
            return Path.Combine(ExeDir, r);
        }

        /// <summary>
        /// `\n` in the text is a real line break (INI files can't hold one inside a value),
        /// `\r` is dropped and `\\` is a single backslash; any other backslash stays as it is.
        /// </summary>
        public static string Unescape(string s)
        {
            // Returns the same string when there is nothing to unescape.
            if (s == null || s.IndexOf('\\') < 0) return s;
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A trailing lone backslash is kept. The text \\n gives a backslash followed by n,
                // not a line break.
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                char n = s[i + 1];
                if (n == 'n') { b.Append('\n'); i++; }
                else if (n == 'r') { i++; }
                else if (n == '\\') { b.Append('\\'); i++; }
                else b.Append(s[i]);
            }
            return b.ToString();
        }
        private static List<string> SplitList(string s)
        {
            // Comma or semicolon separated, trimmed, with empty entries dropped. For example, "a,
            // ;b" gives [a, b].
            return (s ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
        private static Color Hex(Ini i, string sec, string key, Color def)
        {
            string v = i.Get(sec, key, "");
            // A missing or empty key keeps the default. An invalid value also keeps it, through
            // ColorFromHex.
            return string.IsNullOrEmpty(v) ? def : ColorFromHex(v, def);
        }
        public static Color ColorFromHex(string hex, Color? def = null)
        {
            try
            {
                // A null input throws here and is caught, so it yields the default.
                hex = hex.Trim().TrimStart('#');
                if (hex.Length == 6)
                    return Color.FromArgb(
                        int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                // Eight digits are read as AARRGGBB. For example, #80FF0000 is red at alpha 128.
                if (hex.Length == 8)
                    return Color.FromArgb(
                        int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            catch { /* fall through */ }
            // Any other length, such as "#FFF", gives the default, or black when none is passed.
            return def ?? Color.Black;
        }

        /// <summary>
        /// These field values are the built-in settings. Load overwrites them from the merged ini.
        /// </summary>
        public string          Title     = "GALVIVAN Online";
        public int             Width     = 900;
        public int             Height    = 560;
        public bool            SelfUpdate = true;
        public string          Elevate   = "auto";
        public bool            MultiClient = true;
        public int             MaxClients  = 5;
        public bool            ClientHotkeys = true;
        public string          ClientHotkeyMods = "ctrl";        // ctrl | alt | shift | win, joined with +
        public string          ClientHotkeyKeys = "numpad";      // numpad | digits
        public bool            ClientBarSolo = true;             // show the client bar with a single client too
        public bool            EmbedClients = true;              // host game clients inside the launcher window
        public bool            UseClientEmbed = true;            // pass -parentHWND to the client so it parents to the launcher
        public int             EmbedWidth = 1280;
        public int             EmbedHeight = 760;
        /// <summary>
        /// The upper bound on multi-client resolutions in ResolutionsFor. An unparseable value
        /// means no cap.
        /// </summary>
        public string          MultiMaxResolution = "1600x900";

        public string          ManifestUrl = "";
        public List<string> Mirrors = new List<string>();
        public int             Threads = 16;
        public bool            CheckOnStart = true;
        public bool            AutoDownload = true;
        public string          PublicKey = "";
        public string          PublicKey2 = "";
        public string          FullClientUrl = "https://galvivan.example/";
        public bool            FullFromPatch = true;

        public string          GameExe = "Data/Bin/Win64/GalviVan.exe"; public string GameExeLinux = "Data/Bin/Linux64/GalviVan.x86_64"; public string GameExeMac = "Data/Bin/Mac/GalviVan.app"; public string GameArgs = ""; public string GameEmbedArgs = "-parentHWND {hwnd} delayed"; public string GameWorkDir = ""; public string AfterStart = "close";

        // GameRegistry
        public string          RegPath = "";
        public string          RegId = "";
        public string          RegResolution = "";
        public string          RegColorDepth = "";
        public string          RegWindowMode = "";
        public string          RegSound = "";
        public string          RegMusic = "";
        public string          RegVolume = "";
        public string          RegLang = "";
        public string          RegGraphics = "";

        // a settings file that overrides the registry: the client's per-user settings are not
        // always an HKCU key, and the launcher has to write the profile the game reads
        public string          GameConfigFile = "";
        public string          GameConfigSection = "";

        // Colors
        public Color  ColSidebar      = ColorFromHex("#1B1D27");
        public Color  ColSidebarHover = ColorFromHex("#262A38");
        public Color  ColAccent       = ColorFromHex("#FFC21A");
        public Color  ColAccentHover  = ColorFromHex("#FFD24D");
        public Color  ColBottom       = ColorFromHex("#FFFFFF");
        public Color  ColText         = ColorFromHex("#C9CEDC");
        public Color  ColTextDark     = ColorFromHex("#2C2F3A");
        public Color  ColBarTotal     = ColorFromHex("#2E9BF0");
        public Color  ColBarFile      = ColorFromHex("#39D46E");

        // UI
        public string Background = "skin/bg";
        public string Logo       = "skin/logo.png";
        public string ArtTitle    = "GALVIVAN";
        public string ArtSubtitle = "Season 6 Episode 3";
        public string ArtText     = "Classic MU, no pay-to-win. Server online 24/7, scheduled restarts.";

        // AntiCheat
        public bool   AntiCheatEnabled = true;
        public bool   VerifyBeforeLaunch = true;
        public List<string> BlockProcesses = new List<string>();
        public List<string> WarnProcesses  = new List<string>();
        public bool   Watch = true;
        public int    WatchIntervalSec = 7;
        public int    WatchFileIntervalSec = 120;
        public bool   MemoryScan = true;
        public int    MemoryScanIntervalSec = 12;
        public string WatchAction = "kill";
        public int    StrikesToBan = 3;
        public string ReportUrl = "";
        public string AliveUrl = "";
        public bool   CloseGameWithLauncher = true;

        // Discord
        public string DiscordInvite    = "";
        public string DiscordWidget    = "";
        public string DiscordAppId     = "YOUR_DISCORD_APP_ID";
        public string DiscordDetails   = "GALVIVAN ONLINE";
        public string DiscordState     = "In game";
        public string DiscordLargeImage = "";

        // News + banner (under the launch button).
        public string NewsUrl       = "https://galvivan.example/launcher/news.json";
        public string BannerImage   = "skin/support.png";
        public string BannerUrl     = "https://galvivan.example/support";
        public string BannerCaption = "";

        // Radio Record station prefixes offered, in this order; empty offers every station.
        public string RadioStations = "";

        public List<NavItem> Nav = new List<NavItem>();
        public List<ServerEntry> Servers = new List<ServerEntry>();

        // resolutions offered - the built-in list, or the client's own from ResolutionsFile
        public List<string> Resolutions = new List<string>();
        /// <summary>
        /// Relative to the client folder, with '/' separators.
        /// </summary>
        public string ResolutionsFile = "Data/Resolutions.xml";
        // the subset of Resolutions (same WIDTHxHEIGHT form) the launcher offers as launch
        // resolutions; empty means no restriction.
        public List<string> ResolutionsAllowed = new List<string>();
        // the client's default resolution from its resolutions file, when it names one
        public string ClientDefaultResolution = "";
        public List<string> Languages = new List<string>();
        // Languages of the game client (cfg key `Language` = the name below); the selection is saved per account.
        public List<ClientLang> ClientLanguages = new List<ClientLang>();

        /// <summary>
        /// Also the fallback for UserLang when user.ini has no language.
        /// </summary>
        public string DefaultLang = "en";

        /// <summary>
        /// Copied into Nav by Load. These instances are never handed out.
        /// </summary>
        private static readonly NavItem[] DefaultNav = new[]
        {
            new NavItem { Key = "site",     Title = "Go to website", Icon = "home",     Url = "https://galvivan.example/" },
            new NavItem { Key = "register", Title = "Register",   Icon = "user",     Url = "https://galvivan.example/#register-modal" },
            new NavItem { Key = "server",   Title = "Server",        Icon = "server",   Url = "https://galvivan.example/info" },
            new NavItem { Key = "donate",   Title = "Donate",     Icon = "donate",   Url = "https://galvivan.example/donate" },
            new NavItem { Key = "rank",     Title = "Rankings",      Icon = "rank",     Url = "https://galvivan.example/rankings" },
            new NavItem { Key = "support",  Title = "Support",       Icon = "support",  Url = "https://galvivan.example/support" },
            new NavItem { Key = "settings", Title = "Settings",         Icon = "settings", Url = "" },
        };
        /// <summary>
        /// Their Host and Port are replaced by RefreshServerAddress after loading.
        /// </summary>
        private static readonly ServerEntry[] DefaultServers = new[]
        {
            // "Mode" multi gets the multi-client grid, the rest one client.
            new ServerEntry { Name = "Multi",  Host = FallbackServerHost, Port = FallbackServerPort, Args = "", Mode = "multi" },
            new ServerEntry { Name = "Original",   Host = FallbackServerHost, Port = FallbackServerPort, Args = "" },
        };

        /// <summary>
        /// One shared instance, so picks made close together do not start from the same time-based
        /// seed.
        /// </summary>
        private static readonly Random Rnd = new Random();
    }
}
