using System;

namespace MuLauncher.Core
{
    /// <summary>Состояние проигрывателя радио; RadioRecord опрашивает его раз в секунду.</summary>
    public enum RadioPlayState { Stopped, Connecting, Playing, Failed }

    /// <summary>Проигрыватель потока радио.</summary>
    public interface IRadioPlayer : IDisposable
    {
        bool Play(RadioRecord.Station station, int volume);
        void Stop();
        int Volume { set; }
        RadioPlayState State { get; }
    }

    /// <summary>Проигрыватель для этой системы.</summary>
    public static class RadioPlayers
    {
        /// <summary>Ключ Lang для сообщения «нет проигрывателя».</summary>
        public const string MissingKey = "radio_no_player";

        /// <summary>Windows Media Player; null, если его нет.</summary>
        public static IRadioPlayer Create()
        {
            return WmpRadioPlayer.TryCreate();
        }
    }
}
