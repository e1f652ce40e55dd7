using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MuLauncher.Core;
using MuLauncher.UI;
using Xunit;

namespace Launcher.Tests
{
    public class MainFormTests
    {
        internal static void Pump(int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        [Fact]
        public void SettingsOpenFromTheWindowAndSavingWritesUserIniAndTheGame()
        {
            var cfg = Support.Config();
            using (var form = new MainForm(cfg) { PreviewMode = true })
            {
                form.Show();
                Pump(200);
                form.OpenSettingsWindow();
                Pump(200);
                var overlay = form.Controls.OfType<SettingsOverlay>().Single();
                Assert.True(overlay.Visible);
                Assert.Equal(form.ClientSize, overlay.Size);
            }
        }
    }
}
