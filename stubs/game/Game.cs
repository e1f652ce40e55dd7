// Stand-in for the game client (not part of the launcher; the game is a host program that is
// not rebuilt). Installed as Data/Bin/Win64/GalviVan.exe of a client folder, it shows a window
// titled after the game, writes what it was given to GalviVan.run.txt beside it (command line,
// working folder, the registry key and the settings file that the launcher's live.ini names,
// read the same way the launcher writes them) and exits when its window closes.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

static class Game
{
    [STAThread]
    static void Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string client = Path.GetFullPath(Path.Combine(here, "..", "..", ".."));
        var sb = new StringBuilder();
        sb.AppendLine("args: " + string.Join(" ", args));
        sb.AppendLine("workdir: " + Environment.CurrentDirectory);
        sb.AppendLine("pid: " + System.Diagnostics.Process.GetCurrentProcess().Id);
        string live = Path.Combine(client, "Data", "launcher", "live.ini");
        string section = "", regPath = "", cfgFile = "", cfgSection = "";
        if (File.Exists(live))
            foreach (string raw in File.ReadAllLines(live))
            {
                string l = raw.Trim();
                if (l.StartsWith("[")) { section = l.Trim('[', ']'); continue; }
                int eq = l.IndexOf('=');
                if (eq <= 0) continue;
                string k = l.Substring(0, eq).Trim(), v = l.Substring(eq + 1).Trim();
                if (section == "GameRegistry" && k == "Path") regPath = v;
                if (section == "Game" && k == "ConfigFile") cfgFile = v;
                if (section == "Game" && k == "ConfigSection") cfgSection = v;
            }
        if (regPath.Length > 0)
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath))
                if (key != null)
                    foreach (string n in key.GetValueNames().OrderBy(x => x))
                        sb.AppendLine("registry " + n + " = " + key.GetValue(n));
        if (cfgFile.Length > 0 && File.Exists(Path.Combine(client, cfgFile)))
            sb.AppendLine("config file [" + cfgSection + "]:" + Environment.NewLine + File.ReadAllText(Path.Combine(client, cfgFile)).Trim());
        File.WriteAllText(Path.Combine(here, "GalviVan.run.txt"), sb.ToString());
        var f = new Form { Text = "GALVIVAN", Width = 800, Height = 600 };
        f.Controls.Add(new Label { Dock = DockStyle.Fill, Text = sb.ToString() });
        Application.Run(f);
    }
}
