using System;
using System.Threading;

namespace MuLauncher.Core
{
    /// <summary>
    /// Время сервера по заголовку Date его ответов: смещение от локальных часов, с поправкой на
    /// половину времени ответа. До первого замера — локальное время.
    /// </summary>
    public static class ServerClock
    {
        private static long _offsetTicks;
        private static volatile bool _measured;

        public static bool Measured { get { return _measured; } }

        public static DateTime Now
        {
            get { return DateTime.Now.AddTicks(Interlocked.Read(ref _offsetTicks)); }
        }

        public static void FromHttpDate(string httpDate, TimeSpan elapsed)
        {
            DateTime server;
            if (string.IsNullOrEmpty(httpDate) ||
                !DateTime.TryParse(httpDate, System.Globalization.CultureInfo.InvariantCulture,
                                   System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out server))
                return;
            // Date отметили посреди запроса — к нему добавляем половину пути туда-обратно.
            server = server.AddTicks(elapsed.Ticks / 2);
            Interlocked.Exchange(ref _offsetTicks, (server - DateTime.UtcNow).Ticks);
            _measured = true;
        }
    }
}
