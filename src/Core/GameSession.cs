/*
 * Keeps the game clients the launcher started, ordered by slot number, and hands out copies of
 * that list so callers on other threads never iterate the live one. Start launches a client
 * through the platform launcher and inserts it. DropExited later removes clients whose process has
 * ended, and it is the only way clients leave the list, including those closed by CloseAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MuLauncher.Core.Platform;

namespace MuLauncher.Core
{
    /// <summary>Клиенты игры, запущенные этим лаунчером, по порядку слотов.</summary>
    public class GameSession
    {
        private readonly List<GameClient> _clients = new List<GameClient>();

        /// <summary>
        /// Returns a copy taken under the lock; every reader below works on such a snapshot, so a
        /// client may already be gone from the session by the time it is used.
        /// </summary>
        public IList<GameClient> Clients { get { lock (_clients) return _clients.ToList(); } }

        public int AliveCount { get { return Clients.Count(c => c.Alive); } }

        public GameClient ByIndex(int index)
        {
            var cs = Clients;
            return index >= 0 && index < cs.Count ? cs[index] : null;
        }

        public GameClient ByNumber(int number)
        {
            return Clients.FirstOrDefault(c => c.Number == number);
        }

        /// <summary>Первый свободный слот 1..max, 0 — все заняты.</summary>
        public int FreeNumber(int max)
        {
            // Example: with max 3 and clients in slots 1 and 3 this returns 2; with all three
            // slots taken it returns 0.
            for (int n = 1; n <= max; n++) if (ByNumber(n) == null) return n;
            return 0;
        }

        /// <summary>Запускает клиент в слот number через платформу.</summary>
        public GameClient Start(Config cfg, int number, IntPtr embedHost)
        {
            var p = PlatformServices.Current.Launcher.Start(cfg, embedHost, number);
            var c = new GameClient(number, p, cfg.CurrentServer.Name);
            lock (_clients)
            {
                _clients.Add(c);
                // Re-sorting after each add keeps list order equal to slot order, so ByIndex and
                // Clients follow slots.
                _clients.Sort((a, b) => a.Number.CompareTo(b.Number));
            }
            return c;
        }

        /// <summary>Убирает завершившиеся клиенты и возвращает их.</summary>
        public List<GameClient> DropExited()
        {
            lock (_clients)
            {
                var gone = _clients.Where(c => !c.Alive).ToList();
                _clients.RemoveAll(gone.Contains);
                return gone;
            }
        }

        /// <summary>Закрывает все клиенты: сначала окно, потом принудительно. Из списка их убирает DropExited.</summary>
        public void CloseAll()
        {
            foreach (var c in Clients)
            {
                try
                {
                    // Kill runs when the close request is not delivered or the process still runs
                    // after 3 seconds; a failure is logged and the loop moves on to the next
                    // client.
                    if (!c.Process.CloseMainWindow() || !c.Process.WaitForExit(3000)) c.Process.Kill();
                }
                catch (Exception e) { Log.Warn("клиент " + c.Number + " не закрыт: " + e.Message); }
            }
        }
    }
}
