/*
 * Checks the radio against a station list served by the StandIn servers. The configured prefixes
 * select stations and set their order, choosing a station saves its id even when no player can
 * start, and a filter that matches nothing reports an error with an empty list. Until only sleeps
 * and pumps no messages, so RadioRecord must make its progress without the UI loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MuLauncher.Core;
using Xunit;

namespace Launcher.Tests
{
    public class RadioTests
    {
        static void Until(Func<bool> done)
        {
            // Gives up after 20 seconds without failing; the asserts that follow report a timeout.
            for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end && !done(); ) Thread.Sleep(50);
        }

        [Fact]
        public void TheRadioLoadsFiltersChoosesSavesAndSaysWhenThereIsNoPlayer()
        {
            string stations = Path.Combine(Support.TempDir(), "stations.json");
            // The file lists rock, club, chill, in that order; the configured "chill, rock" keeps
            // two of them and orders them as configured, which the expected Chill, Rock shows.
            File.WriteAllText(stations, "[{\"id\":1,\"prefix\":\"rock\",\"title\":\"Rock\"},{\"id\":2,\"prefix\":\"club\",\"title\":\"Club\"},{\"id\":3,\"prefix\":\"chill\",\"title\":\"Chill\"}]");
            using (new StandIn("--https-port 443 --stations \"" + stations + "\""))
            {
                var cfg = Support.Config();
                cfg.RadioStations = "chill, rock";
                using (var radio = new RadioRecord(cfg))
                {
                    radio.EnsureStations();
                    Until(() => radio.Stations.Count > 0 || radio.Error.Length > 0);
                    Assert.Equal(new[] { "Chill", "Rock" }, radio.Stations.Select(s => s.Title).ToArray());

                    // Stations[1] is Rock, whose id 1 is the value saved below.
                    radio.Choose(radio.Stations[1]);
                    Until(() => radio.Error.Length > 0);
                    Assert.Equal(Lang.T(RadioPlayers.MissingKey), radio.Error);     // no Windows Media Player here
                    Assert.False(radio.Playing);
                    var saved = Ini.Load(Path.Combine(cfg.DataDir, "user.ini"));
                    Assert.Equal("1", saved.Get("Radio", "Station", ""));
                    // The wish to play is kept even though playback failed.
                    Assert.True(radio.WantsOn);
                }

                // No station has this prefix, so the list comes back empty with the radio_no_list
                // error.
                cfg.RadioStations = "jazz";
                using (var radio = new RadioRecord(cfg))
                {
                    radio.EnsureStations();
                    Until(() => radio.Error.Length > 0);
                    Assert.Equal(Lang.T("radio_no_list"), radio.Error);
                    Assert.Empty(radio.Stations);
                }
            }
        }
    }
}
