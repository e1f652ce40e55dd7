/*
 * Runs a small internet-radio player: it fetches a station list and per-station now-playing data
 * over HTTP, keeps the chosen station, volume and on/off flag in the user settings, and drives an
 * IRadioPlayer created on first play. Each HTTP request runs on the thread pool, and its result is
 * posted back to the captured SynchronizationContext. Both timers also post their work there, so
 * state is read and written on that one context. Play asks for the list when no station is current
 * and resumes once it arrives. While playing, a 20-second timer refreshes the track title and a
 * 1-second timer watches the player's state, and every visible change raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace MuLauncher.Core
{
    /// <summary>
    /// The «Radio Record» player in the corner of the launcher window.
    ///
    /// The station list and the now-playing titles come from the public Radio Record API,
    /// which needs no key.  A missing player simply means no radio.
    /// The requests run off the UI thread and hop back through the <see cref="SynchronizationContext"/>
    /// the radio was created on.
    /// </summary>
    public sealed class RadioRecord : IDisposable
    {
        /// <summary>
        /// One station-list entry; EnsureStations keeps only entries with a positive Id, a
        /// non-empty Title and a Stream beginning with http.
        /// </summary>
        public sealed class Station
        {
            public long   Id;
            public string Prefix;
            public string Title;
            public string Stream;   // a direct stream address
            public string Hls;       // the HLS stream address
        }

        private const string StationsUrl = "https://www.radiorecord.ru/api/stations/";
        private const string NowUrl      = "https://www.radiorecord.ru/api/stations/now/";

        private readonly Config   _cfg;
        /// <summary>
        /// The context every callback is posted to. Without one on the creating thread, a plain
        /// SynchronizationContext is used, which posts to the thread pool, so callbacks are then
        /// not serialized.
        /// </summary>
        private readonly SynchronizationContext _ui;
        /// <summary>
        /// Both timers are created disarmed; Play arms them with Change and Stop disarms them.
        /// </summary>
        private readonly System.Threading.Timer _nowTimer;
        private readonly System.Threading.Timer _stateTimer;

        private IRadioPlayer _player;
        /// <summary>
        /// Makes player creation a one-shot attempt: after a failed create, Play reports the
        /// missing player without trying again.
        /// </summary>
        private bool _playerTried;
        private bool _loading;
        /// <summary>
        /// Set when Play is asked for before any station is current; the list callback then calls
        /// Play, while Stop or a failed load clears it.
        /// </summary>
        private bool _playWhenLoaded;
        /// <summary>
        /// The last Connecting value CheckState saw, so that Changed fires only when it flips.
        /// </summary>
        private bool _wasConnecting;
        /// <summary>
        /// Time of the last successful list load; MinValue means never.
        /// </summary>
        private DateTime _stationsAt = DateTime.MinValue;

        public readonly List<Station> Stations = new List<Station>();
        public Station Current;
        public bool    Playing { get; private set; }
        public string  Track = "";
        public string  Error = "";
        public event Action Changed;

        public RadioRecord(Config cfg)
        {
            _cfg = cfg;
            _ui  = SynchronizationContext.Current ?? new SynchronizationContext();
            // Timer callbacks run on pool threads, so they only post the real work to _ui.
            _nowTimer   = new System.Threading.Timer(delegate { _ui.Post(delegate { LoadNow(); }, null); });
            _stateTimer = new System.Threading.Timer(delegate { _ui.Post(delegate { CheckState(); }, null); });

            // Make sure TLS 1.2/1.3 get negotiated.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12
                     | SecurityProtocolType.Tls13; } catch { }
        }

        // ---- settings -----------------------------------------------------------

        public int Volume
        {
            // A stored value that does not parse reads as 40, and one that parses is clamped, so
            // "150" reads as 100 and "-5" as 0.
            get { int v; return int.TryParse(_cfg.User.Get("Radio", "Volume", "40"), out v)
                                ? Math.Max(0, Math.Min(100, v)) : 40; }
            set
            {
                // Clamped before saving, so the stored setting always reads back unchanged, and
                // the live player gets the same value.
                value = Math.Max(0, Math.Min(100, value));
                _cfg.User.Set("Radio", "Volume", value.ToString());
                _cfg.SaveUser();
                if (_player != null) _player.Volume = value;
                Fire();
            }
        }

        private long SavedStationId
        {
            // 0 when nothing was saved or the text does not parse; kept stations all have Id > 0,
            // so 0 matches none and the first station is picked.
            get { long id; return long.TryParse(_cfg.User.Get("Radio", "Station", ""), out id) ? id : 0; }
        }

        // ---- loading the station list -----------------------------------------

        public void EnsureStations()
        {
            // Blocks a second concurrent request. It is cleared only in the callback, which Fetch
            // posts even when the request fails.
            if (_loading) return;
            // A loaded list is reused for an hour; after that the next call refetches it while the
            // old list stays in use.
            if (Stations.Count > 0 && DateTime.UtcNow - _stationsAt < TimeSpan.FromHours(1)) return;
            _loading = true;

            Fetch(StationsUrl, delegate (string text)
            {
                _loading = false;
                // A failed request gives null: a pending Play is dropped and the error is shown,
                // while a previously loaded list is kept.
                if (text == null) { _playWhenLoaded = false; Error = Lang.T("radio_no_list"); Fire(); return; }
                var list = new List<Station>();
                var wanted = new List<string>();
                // An optional filter of station prefixes separated by commas, semicolons or
                // spaces; an empty filter keeps every station.
                foreach (var p in (_cfg.RadioStations ?? "").Split(',', ';', ' '))
                    if (p.Trim().Length > 0) wanted.Add(p.Trim());

                var root = Json.Obj(Json.Field(Json.Parse(text), "result"));
                foreach (var t in Json.Arr(root != null ? Json.Field(root, "stations") : null))
                {
                    string prefix = Json.Str(Json.Field(t, "prefix"), "").Trim();
                    if (wanted.Count > 0 && !wanted.Contains(prefix)) continue;
                    // Stream takes the first non-empty of the 320, 128 and 64 streams, so the
                    // highest listed one wins; an entry with none gets "" and fails the check
                    // below.
                    var st = new Station
                    {
                        Prefix = prefix,
                        Id     = Json.Long(Json.Field(t, "id"), 0),
                        Title  = Json.Str(Json.Field(t, "title"), "").Trim(),
                        Stream = FirstOf(Json.Str(Json.Field(t, "stream_320"), ""),
                                         Json.Str(Json.Field(t, "stream_128"), ""),
                                         Json.Str(Json.Field(t, "stream_64"), "")),
                        Hls    = Json.Str(Json.Field(t, "stream_hls"), "").Trim()
                    };
                    // Hls is not required; only the direct Stream must look like an http or https
                    // address.
                    if (st.Id > 0 && st.Title.Length > 0 && st.Stream.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        list.Add(st);
                }
                // Ranks by each prefix's position in the filter, e.g. a filter "b,a" puts the b
                // station before the a station.
                if (wanted.Count > 0)            // keep the configured order
                    list.Sort(delegate (Station a, Station b) { return wanted.IndexOf(a.Prefix).CompareTo(wanted.IndexOf(b.Prefix)); });
                // Nothing left after filtering is treated like a failed load, so the old list
                // stays.
                if (list.Count == 0) { _playWhenLoaded = false; Error = Lang.T("radio_no_list"); Fire(); return; }

                Stations.Clear();
                Stations.AddRange(list);
                _stationsAt = DateTime.UtcNow;
                Error = "";
                // Current is chosen only when none is set: the saved id if it is listed, else the
                // first station, which exists because the list is non-empty here.
                if (Current == null)
                {
                    long saved = SavedStationId;
                    Current = Stations.Find(delegate (Station x) { return x.Id == saved; }) ?? Stations[0];
                }
                // A Play that was waiting on the list resumes now; Play raises Changed itself,
                // hence the return.
                if (_playWhenLoaded) { _playWhenLoaded = false; Play(); return; }
                Fire();
            });
        }

        private static string FirstOf(params string[] s)
        {
            // Returns the first non-null, non-empty argument, or "" and never null.
            foreach (var x in s) if (!string.IsNullOrEmpty(x)) return x;
            return "";
        }

        // ---- playback -----------------------------------------------------------

        public void Toggle()
        {
            // A pending start counts as on, so a second press while the list loads cancels it
            // through Stop instead of queuing another start.
            bool going = !Playing && !_playWhenLoaded;
            // The flag is saved before acting, so WantsOn follows the user's choice even if
            // playing then fails.
            _cfg.User.Set("Radio", "On", going ? "1" : "0");
            _cfg.SaveUser();
            if (going) Play(); else Stop();
        }

        /// <summary>Whether the radio was left on — used to start it back up on the next launch.</summary>
        public bool WantsOn { get { return _cfg.User.Get("Radio", "On", "0") == "1"; } }

        /// <summary>The station list is still in flight — drives the spinner.</summary>
        public bool Loading { get { return _playWhenLoaded || _loading; } }

        /// <summary>
        /// Null is ignored. The old title is cleared so that the next now-playing poll fills it for
        /// the new station.
        /// </summary>
        public void Choose(Station st)
        {
            if (st == null) return;
            Current = st;
            _cfg.User.Set("Radio", "Station", st.Id.ToString());
            _cfg.SaveUser();
            Track = "";

            // Choosing a station turns the radio on.
            _cfg.User.Set("Radio", "On", "1");
            _cfg.SaveUser();
            Play();
        }

        public void Play()
        {
            // No station yet: remember the request, start the list load and raise Changed so that
            // Loading shows the spinner.
            if (Current == null) { _playWhenLoaded = true; EnsureStations(); Fire(); return; }
            // Without a player, only Error changes, and Playing keeps its old value.
            if (!EnsurePlayer()) { Error = Lang.T(RadioPlayers.MissingKey); Fire(); return; }

            try
            {
                // A refused stream becomes an exception, so both kinds of failure share the catch
                // below.
                if (!_player.Play(Current, Volume)) throw new InvalidOperationException("the player refused the stream");
                Playing = true;
                Error = "";
                Log.Info("радио: " + Current.Title + " (" + Current.Stream + ")");
            }
            catch (Exception e)
            {
                Playing = false;
                Error = Lang.T("radio_failed");
                Log.Warn("радио не запустилось: " + e.Message);
            }
            // Runs after a failure too; LoadNow and CheckState then return early because Playing
            // is false.
            LoadNow();
            // The first poll comes 20 seconds after this immediate one, then every 20 seconds.
            _nowTimer.Change(20000, 20000);
            // The player's state is checked every second; a fresh stream starts out connecting.
            _wasConnecting = true;
            // With _wasConnecting preset to true, the first check raises Changed only once the
            // player is no longer connecting.
            _stateTimer.Change(1000, 1000);
            Fire();
        }

        /// <summary>Watch the player's own state: dead stream → off + Failed, and the
        /// Loading indicator follows the player while it is connecting.</summary>
        private void CheckState()
        {
            // A tick that was already posted can arrive after Stop; this check makes it do
            // nothing.
            if (!Playing || _player == null) return;
            // Error is set after Stop so the message survives Stop's reset; Changed fires twice on
            // this path.
            if (_player.State == RadioPlayState.Failed)
            {
                Log.Warn("радио: поток оборвался (" + (Current != null ? Current.Stream : "?") + ")");
                Stop();
                Error = Lang.T("radio_failed");
                Fire();
                return;
            }
            bool conn = Connecting;
            if (conn != _wasConnecting) { _wasConnecting = conn; Fire(); }
        }

        public void Stop()
        {
            _playWhenLoaded = false;
            // The timers are disarmed rather than disposed so that Play can arm them again.
            _nowTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _stateTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // A player that throws on stop is ignored, so the state below is still reset.
            if (_player != null) { try { _player.Stop(); } catch { } }
            Playing = false;
            Track = "";
            Fire();
        }

        /// <summary>The player is still opening the stream — drives the «loading» spinner on the
        /// connect button.  False once it is no longer connecting or there is no session.</summary>
        public bool Connecting
        {
            get
            {
                if (!Playing || _player == null) return false;
                // A player that throws while reporting state counts as not connecting.
                try { return _player.State == RadioPlayState.Connecting; } catch { return false; }
            }
        }

        /// <summary>
        /// Both a null from RadioPlayers.Create and an exception count as failure, and _playerTried
        /// makes that failure final for this instance.
        /// </summary>
        private bool EnsurePlayer()
        {
            if (_player != null) return true;
            if (_playerTried) return false;
            _playerTried = true;
            try { _player = RadioPlayers.Create(); }
            catch (Exception e) { Log.Warn("радио: проигрыватель не создан: " + e.Message); _player = null; }
            return _player != null;
        }

        private void LoadNow()
        {
            // The station is captured so that a reply arriving after the station changed is
            // dropped by the reference check below.
            var station = Current;
            if (!Playing || station == null) return;
            Fetch(NowUrl, delegate (string text)
            {
                if (text == null || !ReferenceEquals(Current, station)) return;
                // Finds the entry whose id matches the station. The title is "artist — song", or
                // just the non-empty part, e.g. artist "" and song "X" give "X".
                foreach (var item in Json.Arr(Json.Field(Json.Parse(text), "result")))
                {
                    if (Json.Long(Json.Field(item, "id"), 0) != station.Id) continue;
                    var track = Json.Field(item, "track");
                    string artist = Json.Str(Json.Field(track, "artist"), "").Trim();
                    string song   = Json.Str(Json.Field(track, "song"), "").Trim();
                    string now    = artist.Length > 0 && song.Length > 0 ? artist + " — " + song : artist + song;
                    // Changed fires only when the title text differs.
                    if (now != Track) { Track = now; Fire(); }
                    break;
                }
            });
        }

        // ---- HTTP ---------------------------------------------------------------

        private void Fetch(string url, Action<string> done)
        {
            // A blocking request on a pool thread with a 15-second timeout; any failure is logged
            // and yields null. done then runs on _ui exactly once, and its exceptions are logged
            // so a malformed reply cannot reach the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string text = null;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = "GALVIVAN Launcher";
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    req.Timeout = 15000;
                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        text = sr.ReadToEnd();
                }
                catch (Exception e) { Log.Warn("радио: " + url + ": " + e.Message); }
                _ui.Post(delegate
                {
                    try { done(text); }
                    catch (Exception e) { Log.Warn("радио: ответ " + url + " не разобран: " + e.Message); }
                }, null);
            });
        }

        /// <summary>
        /// The delegate is copied first, so a handler removed on another thread between the check
        /// and the call cannot make it call null.
        /// </summary>
        private void Fire() { var h = Changed; if (h != null) h(); }

        /// <summary>
        /// A callback that was already posted may still run afterwards; CheckState then returns
        /// early because _player is null.
        /// </summary>
        public void Dispose()
        {
            _stateTimer.Dispose();
            _nowTimer.Dispose();
            if (_player != null) { try { _player.Dispose(); } catch { } _player = null; }
        }
    }
}
