using System;
using System.IO;

namespace MuLauncher.Core
{
    /// <summary>
    /// The client gets its own folder: Data\Bin\&lt;build&gt;\.
    ///
    /// A client installed before that keeps the engine in the game folder itself;
    /// Migrate moves those entries over once.
    ///
    /// A client that is already on the new layout is not touched: its files are
    /// already where they should be.
    /// </summary>
    internal static class BinLayout
    {
        public const string BinDir = "Data";
        public const string BinSub = "Bin";

        // What moves out of the game folder. The game's other files are not listed:
        // those stay where they are.
        static readonly string[] Moved = {
            "GalviVan.exe", "UnityPlayer.dll", "UnityCrashHandler64.exe",
            "GameAssembly.dll", "dstorage.dll", "dstoragecore.dll", "baselib.dll",
            "GalviVan_Data", "MonoBleedingEdge", "D3D12"
        };

        /// <summary>
        /// Target is ClientDir\Data\Bin\&lt;binFolder&gt;. Failures are logged and the call never
        /// throws.
        /// </summary>
        public static void Migrate(Config cfg, string binFolder)
        {
            try
            {
                string to = Path.Combine(Path.Combine(cfg.ClientDir, BinDir), Path.Combine(BinSub, binFolder));
                // The game exe name is the marker. Present in the target means already migrated;
                // absent from the client folder means a fresh install with nothing to move.
                string mark = Path.GetFileName(cfg.GameExe);
                if (File.Exists(Path.Combine(to, mark))) return;       // already on the new layout
                if (!File.Exists(Path.Combine(cfg.ClientDir, mark))) return;   // the client is not here at all - installation

                Directory.CreateDirectory(to);
                int n = 0;
                foreach (var e in Moved)
                {
                    string from = Path.Combine(cfg.ClientDir, e);
                    string dest = Path.Combine(to, e);
                    try
                    {
                        // An entry already present at the destination stays in the game folder.
                        // One failed entry is logged and the rest still move.
                        if (Directory.Exists(from) && !Directory.Exists(dest)) { Directory.Move(from, dest); n++; }
                        else if (File.Exists(from) && !File.Exists(dest))       { File.Move(from, dest); n++; }
                    }
                    catch (Exception ex) { Log.Warn("could not move " + e + ": " + ex.Message); }
                }
                Log.Info("client moved into Data\\Bin\\" + binFolder + ": " + n + " entries");
            }
            catch (Exception e) { Log.Warn("could not move the client into Data\\Bin: " + e.Message); }
        }
    }
}
