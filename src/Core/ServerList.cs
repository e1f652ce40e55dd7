using System;

namespace MuLauncher.Core
{
    /// <summary>One navigation entry of the launcher.</summary>
    public class NavItem
    {
        public string Key;
        public string Title;
        public string Url;
        public string Icon;
    }

    /// <summary>One game server.</summary>
    public class ServerEntry
    {
        public string Name;
        public string Host;
        public int    Port;
        public string Args;
        /// <summary>
        /// Case-insensitive: "MULTI" counts. Any other Mode, including the empty default, is false.
        /// </summary>
        public bool   Multi { get { return String.Equals(Mode, "multi", StringComparison.OrdinalIgnoreCase); } }
        public override string ToString() { return Name; }

        // How the client joins this server; "multi" turns on Multi, empty by default.
        public string Mode = "";
    }

    /// <summary>A UI language supported by the game client</summary>
    public class ClientLang
    {
        public string Name;
        public string Code;
        public override string ToString() { return Name; }
    }
}
