/*
 * Plays radio stream URLs through a Windows Media Player COM object, reached by late binding so no
 * interop assembly is needed. TryCreate is the only way to obtain an instance and returns null if
 * the ProgID is unregistered or creation throws. Play sets the volume, then the URL, then starts
 * playback. Stop, the Volume setter and State swallow COM errors, and State reports Stopped on any
 * failure. Dispose stops, closes and releases the object, then clears the field.
 */
using System;
using System.Runtime.InteropServices;

namespace MuLauncher.Core
{
    /// <summary>
    /// Радиоплеер на встроенном в Windows компоненте Windows Media Player.
    /// Работает без установки сторонних программ: используется COM-объект WMPlayer.OCX.
    /// Доступ — через late-bound COM (dynamic), без внедрения interop-сборки.
    /// </summary>
    internal sealed class WmpRadioPlayer : IRadioPlayer, IDisposable
    {
        private object _wmp;

        public static WmpRadioPlayer TryCreate()
        {
            try
            {
                var type = Type.GetTypeFromProgID("WMPlayer.OCX");
                if (type == null) return null;
                var player = new WmpRadioPlayer { _wmp = Activator.CreateInstance(type) };
                dynamic wmp = player._wmp;
                wmp.settings.autoStart = false;   // воспроизведение запускает только play()
                return player;
            }
            catch (Exception ex)
            {
                Log.Warn("радио: Windows Media Player недоступен: " + ex.Message);
                return null;
            }
        }

        public bool Play(RadioRecord.Station station, int volume)
        {
            dynamic wmp = _wmp;
            wmp.settings.volume = volume;
            wmp.URL = station.Stream;
            wmp.controls.play();
            // Always returns true; COM errors from the three calls above propagate to the caller
            // instead of being caught.
            return true;
        }

        public void Stop()
        {
            try
            {
                dynamic wmp = _wmp;
                wmp.controls.stop();
            }
            catch { }
        }

        public int Volume { set { try { dynamic wmp = _wmp; wmp.settings.volume = value; } catch { } } }

        public RadioPlayState State
        {
            get
            {
                try
                {
                    dynamic wmp = _wmp;
                    int ps = wmp.playState;   // 1=Stopped 2=Paused 3=Playing 6=Buffering 7=Waiting 8=MediaEnded 9=Transitioning
                    if (ps == 3) return RadioPlayState.Playing;
                    // Paused (2) and MediaEnded (8) fall through to Stopped, as does any code not
                    // listed.
                    if (ps == 6 || ps == 7 || ps == 9) return RadioPlayState.Connecting;
                    return RadioPlayState.Stopped;
                }
                catch { return RadioPlayState.Stopped; }
            }
        }

        public void Dispose()
        {
            if (_wmp == null) return;
            try
            {
                dynamic wmp = _wmp;
                wmp.controls.stop();
                wmp.close();
            }
            catch { }
            // Kept in its own try so the wrapper is released even when stop or close throws.
            try { Marshal.FinalReleaseComObject(_wmp); } catch { }
            // Any later call to Dispose then returns at the null check above.
            _wmp = null;
        }
    }
}
