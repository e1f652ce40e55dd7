/*
 * Entry point of the launcher. Main first handles an update-apply invocation and
 * self-installation, then loads launcher.ini and starts logging. It then either renders a
 * screenshot and exits, or restarts elevated when needed, before claiming a single-instance mutex
 * and running MainForm. Global exception handlers log and report any error that escapes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MuLauncher.Core;
using MuLauncher.UI;
namespace MuLauncher
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced, and therefore held, for the whole
        /// run.
        /// </summary>
        static Mutex _single;
        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        const uint PwRenderFullContent = 0x2;
        [STAThread]
        static void Main(string[] args)
        {
            // Set before anything else so that even the update-apply path can show warnings.
            Notify.Alert = (title, text) => MessageBox.Show(text, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (args.Length >= 3 && args[0] == SelfUpdate.ApplyArg)
            {
                // If args[2] does not parse, pid stays 0.
                int pid; int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
                SelfUpdate.ApplyAndExit(args[1], pid);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SelfInstall.ChooseTarget = InstallDialog.Ask;
            // A true result means the installer has taken over, and this process ends.
            if (SelfInstall.RunIfNeeded(args)) return;
            Config cfg;
            try
            {
                cfg = Config.Load();
                Log.Init(cfg.DataDir);
                Log.Info("=== старт лаунчера v" + Config.Version + " ===");
                Log.Info("папка клиента: " + cfg.ClientDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось прочитать launcher.ini:\n" + ex.Message, "MU Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Screenshot mode needs a path after the flag. It runs before the elevation and
            // single-instance checks, so it works while a launcher is already open.
            int idx = Array.IndexOf<string>(args, "--screenshot");
            if (idx >= 0 && idx + 1 < args.Length)
            {
                Screenshot(cfg, args[idx + 1], Array.IndexOf<string>(args, "--settings") >= 0);
                return;
            }
            if (NeedsElevation(cfg, args))
            {
                Log.Info("игре нужны права администратора — перезапускаем лаунчер с повышением");
                // If the elevated copy started, this process exits; otherwise it continues
                // unelevated.
                if (GameStarter.RestartElevated()) return;
                Log.Warn("повышение прав отклонено: переключение между клиентами работать не будет");
            }
            bool created;
            // Named from a hash of the client folder, so each client folder allows one launcher of
            // its own.
            _single = new Mutex(true, "MuLauncher_" + cfg.ClientDir.GetHashCode().ToString("x8"), out created);
            if (!created)
            {
                MessageBox.Show("Лаунчер уже запущен.", cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Application.ThreadException += (s, e) => Fatal(cfg, e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Fatal(cfg, e.ExceptionObject as Exception);
            try
            {
                Application.Run(new MainForm(cfg));
            }
            finally
            {
                Log.Info("=== выход ===");
            }
        }
        /// <summary>
        /// Checks in order: the --no-elevate flag, Elevate=never, already elevated, Elevate=always.
        /// Only then is the decision left to what Elevation.RequiresAdmin says about the game
        /// executable.
        /// </summary>
        static bool NeedsElevation(Config cfg, string[] args)
        {
            if (Array.IndexOf<string>(args, "--no-elevate") >= 0) return false;
            if (cfg.Elevate == "never") return false;
            if (Elevation.IsElevated()) return false;
            if (cfg.Elevate == "always") return true;
            return Elevation.RequiresAdmin(GameStarter.FindGameExe(cfg));
        }
        static void Screenshot(Config cfg, string path, bool settings)
        {
            var form = new MainForm(cfg) { PreviewMode = true, ShowInTaskbar = false };
            form.Show();
            // Lets the form lay out and paint before it is captured.
            Pump(700);
            if (settings)
            {
                form.OpenSettingsWindow();
                form.Refresh();
                Pump(500);
            }
            using (var bmp = new Bitmap(form.Width, form.Height))
            {
                using (var gfx = Graphics.FromImage(bmp))
                {
                    IntPtr dc = gfx.GetHdc();
                    // The form is rendered into the bitmap's device context, and the context is
                    // released even if PrintWindow throws.
                    try { PrintWindow(form.Handle, dc, PwRenderFullContent); }
                    finally { gfx.ReleaseHdc(dc); }
                }
                bmp.Save(path, ImageFormat.Png);
            }
            form.Close();
            Console.WriteLine("saved: " + path);
        }
        /// <summary>
        /// Keeps processing window messages for about ms milliseconds, in 20 ms steps.
        /// </summary>
        static void Pump(int ms)
        {
            int until = Environment.TickCount + ms;
            while (Environment.TickCount < until) { Application.DoEvents(); Thread.Sleep(20); }
        }
        /// <summary>
        /// ex may be null when the unhandled object is not an Exception. A placeholder is logged
        /// instead.
        /// </summary>
        static void Fatal(Config cfg, Exception ex)
        {
            Log.Error("необработанное исключение", ex ?? new Exception("unknown"));
            MessageBox.Show(
                "Произошла ошибка:\n" + (ex != null ? ex.Message : "неизвестная") +
                "\n\nПодробности в Data\\launcher\\cache\\launcher.log",
                cfg != null ? cfg.Title : "MU Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
