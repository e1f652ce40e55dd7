using MuLauncher.UI;
namespace MuLauncher
{
    static class Program
    {
        static System.Threading.Mutex _single;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool PrintWindow(System.IntPtr hwnd, System.IntPtr hdc, uint flags);
        const uint PwRenderFullContent = 0x2;
        [System.STAThread]
        static void Main(string[] args)
        {
            MuLauncher.Core.Notify.Alert = (title, text) => System.Windows.Forms.MessageBox.Show(text, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            // Self-update mode runs before any UI setup or mutex. args[1] is passed on, and an
            // unparsable args[2] gives pid 0.
            if (args.Length >= 3 && args[0] == MuLauncher.Core.SelfUpdate.ApplyArg)
            {
                int pid; int.TryParse(args[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pid);
                MuLauncher.Core.SelfUpdate.ApplyAndExit(args[1], pid);
                return;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // The install prompt must be set before RunIfNeeded, which may ask for a target.
            MuLauncher.Core.SelfInstall.ChooseTarget = MuLauncher.UI.InstallDialog.Ask;
            if (MuLauncher.Core.SelfInstall.RunIfNeeded(args)) return;
            MuLauncher.Core.Config cfg;
            try
            {
                cfg = MuLauncher.Core.Config.Load();
                MuLauncher.Core.Log.Init(cfg.DataDir);
                MuLauncher.Core.Log.Info("=== старт лаунчера v" + MuLauncher.Core.Config.Version + " ===");
                MuLauncher.Core.Log.Info("папка клиента: " + cfg.ClientDir);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Не удалось прочитать launcher.ini:\n" + ex.Message, "MU Launcher", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            // Screenshot mode returns before elevation and the single-instance mutex, so it works
            // while a launcher is open.
            int idx = System.Array.IndexOf<string>(args, "--screenshot");
            if (idx >= 0 && idx + 1 < args.Length)
            {
                Screenshot(cfg, args[idx + 1], System.Array.IndexOf<string>(args, "--settings") >= 0);
                return;
            }
            // Elevation is decided before the mutex is taken, so the elevated copy does not find
            // it held by this process.
            if (NeedsElevation(cfg, args))
            {
                MuLauncher.Core.Log.Info("игре нужны права администратора — перезапускаем лаунчер с повышением");
                if (MuLauncher.Core.GameStarter.RestartElevated()) return;
                MuLauncher.Core.Log.Warn("повышение прав отклонено: переключение между клиентами работать не будет");
            }
            bool created;
            // The name depends on the client folder, so launchers for different folders can run
            // side by side. The static field keeps the mutex alive until exit.
            _single = new System.Threading.Mutex(true, "MuLauncher_" + cfg.ClientDir.GetHashCode().ToString("x8"), out created);
            if (!created)
            {
                System.Windows.Forms.MessageBox.Show("Лаунчер уже запущен.", cfg.Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // Fatal only logs and shows a message. It does not end the process.
            System.Windows.Forms.Application.ThreadException += (s, e) => Fatal(cfg, e.Exception);
            System.AppDomain.CurrentDomain.UnhandledException += (s, e) => Fatal(cfg, e.ExceptionObject as System.Exception);
            try
            {
                System.Windows.Forms.Application.Run(new MainForm(cfg));
            }
            finally
            {
                MuLauncher.Core.Log.Info("=== выход ===");
            }
        }
        /// <summary>
        /// Order matters: --no-elevate and "never" win, an already-elevated process never restarts,
        /// and "always" skips the exe check.
        /// </summary>
        static bool NeedsElevation(MuLauncher.Core.Config cfg, string[] args)
        {
            if (System.Array.IndexOf<string>(args, "--no-elevate") >= 0) return false;
            if (cfg.Elevate == "never") return false;
            if (MuLauncher.Core.Elevation.IsElevated()) return false;
            if (cfg.Elevate == "always") return true;
            return MuLauncher.Core.Elevation.RequiresAdmin(MuLauncher.Core.GameStarter.FindGameExe(cfg));
        }
        static void Screenshot(MuLauncher.Core.Config cfg, string path, bool settings)
        {
            var form = new MainForm(cfg) { PreviewMode = true, ShowInTaskbar = false };
            form.Show();
            // The pauses let the form lay out and paint before capture.
            Pump(700);
            if (settings)
            {
                form.OpenSettingsWindow();
                form.Refresh();
                Pump(500);
            }
            using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
            {
                using (var gfx = System.Drawing.Graphics.FromImage(bmp))
                {
                    System.IntPtr dc = gfx.GetHdc();
                    try { PrintWindow(form.Handle, dc, PwRenderFullContent); }
                    finally { gfx.ReleaseHdc(dc); }
                }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            form.Close();
            System.Console.WriteLine("saved: " + path);
        }
        static void Pump(int ms)
        {
            // If TickCount + ms overflows, until turns negative and the loop returns at once.
            int until = System.Environment.TickCount + ms;
            while (System.Environment.TickCount < until) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }
        /// <summary>
        /// ex may be null when the unhandled object is not an Exception.
        /// </summary>
        static void Fatal(MuLauncher.Core.Config cfg, System.Exception ex)
        {
            MuLauncher.Core.Log.Error("необработанное исключение", ex ?? new System.Exception("unknown"));
            System.Windows.Forms.MessageBox.Show(
                "Произошла ошибка:\n" + (ex != null ? ex.Message : "неизвестная") +
                "\n\nПодробности в Data\\launcher\\cache\\launcher.log",
                cfg != null ? cfg.Title : "MU Launcher", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
}
