/*
 * Builds a stable, hashed identifier for the current machine and caches it for the life of the
 * process. Get picks probes by operating system: the registry value and the firmware system UUID
 * on Windows, ioreg output on macOS, and machine-id files plus the DMI product UUID elsewhere. The
 * values found are joined into a seed, and Format hashes that seed into four 32-bit groups. If no
 * probe yields a value, the ID falls back to machine and user names, and Weak reports that.
 * Sources lists the names of the probes that contributed.
 */
using System;
namespace GalviVan.Core.Machine
{
    public static class MachineId
    {
        /// <summary>
        /// Holds the finished ID after the first Get call, so later calls skip the registry,
        /// firmware, file and process probes.
        /// </summary>
        static string cached;
        const int RRF_RT_REG_SZ=0x2, RRF_SUBKEY_WOW6464KEY=0x10000;
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="RegGetValueW", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int RegGetValueW(System.IntPtr hkey, string subKey, string value, int flags, System.IntPtr type, byte[] data, ref int size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);
        /// <summary>
        /// True when no hardware or OS source produced a value and the ID rests only on machine and
        /// user names.
        /// </summary>
        static bool weak;
        /// <summary>
        /// Both properties call Get first so that weak and sources are filled before they are read.
        /// </summary>
        public static bool Weak { get { Get(); return weak; } }
        public static string Sources { get { Get(); return sources; } }
        public static string Get()
        {
            if (cached != null) return cached;
            var parts = new System.Collections.Generic.List<string>();
            var names = new System.Collections.Generic.List<string>();
            string os = "other";
            try
            {
                // The order of Add calls fixes the order of parts in the seed. If one source stops
                // answering, the seed changes, and so does the ID.
                if (IsWindows()) { os = "win"; Add(parts, names, "MachineGuid", WindowsMachineGuid()); Add(parts, names, "SMBIOS", WindowsSmbiosUuid()); }
                else if (IsMac()) { os = "mac"; Add(parts, names, "IOPlatformUUID", MacPlatformUuid()); }
                else { os = "linux"; Add(parts, names, "machine-id", FirstLine("/etc/machine-id") ?? FirstLine("/var/lib/dbus/machine-id")); Add(parts, names, "product_uuid", FirstLine("/sys/class/dmi/id/product_uuid")); }
            }
            catch { }
            // An exception thrown inside a probe is swallowed, keeping any parts added before it.
            // The weak fallback applies only when nothing was gathered.
            weak = parts.Count == 0;
            if (weak) { Add(parts, names, "names", Environment.MachineName + "|" + Environment.UserName); if (parts.Count == 0) parts.Add("unknown"); }
            // For example "MachineGuid+SMBIOS" when both Windows probes succeed.
            sources = string.Join("+", names.ToArray());
            // The seed looks like "GALVIVAN|win|<guid>|<smbios hex>". The OS tag keeps equal raw
            // values from different platforms apart.
            cached = Format("GALVIVAN|" + os + "|" + string.Join("|", parts.ToArray()));
            return cached;
        }
        /// <summary>
        /// Null or empty values are skipped, so a failed probe adds neither a part nor its name.
        /// </summary>
        static void Add(System.Collections.Generic.List<string> parts, System.Collections.Generic.List<string> names, string name, string value)
        { if (string.IsNullOrEmpty(value)) return; parts.Add(value); names.Add(name); }
        static string sources = "";
        /// <summary>
        /// Runs four independent FNV-1a-style 64-bit hashes over the UTF-8 seed, each first mixed
        /// with a different letter 'A' to 'D'. Each hash is folded to 32 bits by XORing its halves,
        /// avalanched, and printed as eight uppercase hex digits. The result always has the form
        /// XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX (35 characters).
        /// </summary>
        public static string Format(string seed)
        {
            var data = System.Text.Encoding.UTF8.GetBytes(seed);
            var outv = new uint[4];
            for (int part = 0; part < 4; part++)
            {
                ulong h = 0xcbf29ce484222325UL;
                h = (h ^ (byte)('A' + part)) * 0x100000001b3UL;
                for (int i = 0; i < data.Length; i++) h = (h ^ data[i]) * 0x100000001b3UL;
                outv[part] = Avalanche((uint)(h ^ (h >> 32)));
            }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return outv[0].ToString("X8", inv) + "-" + outv[1].ToString("X8", inv) + "-" + outv[2].ToString("X8", inv) + "-" + outv[3].ToString("X8", inv);
        }
        /// <summary>
        /// Final mixing step so that a one-bit change in the folded hash flips about half of the
        /// output bits.
        /// </summary>
        static uint Avalanche(uint h)
        { h ^= h >> 16; h *= 0x85ebca6bU; h ^= h >> 13; h *= 0xc2b2ae35U; h ^= h >> 16; return h; }
        /// <summary>
        /// If RuntimeInformation is unavailable, a backslash directory separator is taken to mean
        /// Windows.
        /// </summary>
        static bool IsWindows()
        { try { return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows); } catch { return System.IO.Path.DirectorySeparatorChar == '\\'; } }
        static bool IsMac()
        { try { return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX); } catch { return System.IO.Directory.Exists("/System/Library"); } }
        /// <summary>
        /// Returns the first non-blank line, trimmed, or null when the file is missing, unreadable
        /// or blank.
        /// </summary>
        static string FirstLine(string path)
        { try { if (System.IO.File.Exists(path)) foreach (var l in System.IO.File.ReadAllLines(path)) { var t = l.Trim(); if (t.Length > 0) return t; } } catch { } return null; }
        static string Run(string file, string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    if (p == null) return null;
                    // Standard output is read to the end first, then the wait for exit is capped
                    // at five seconds.
                    string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(5000); return o;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Expects an ioreg line of the form "IOPlatformUUID" = "value". The 16 added to k skips
        /// the quoted key, and the text between the next pair of quotes after '=' is returned.
        /// </summary>
        static string MacPlatformUuid()
        {
            string o = Run("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice");
            if (string.IsNullOrEmpty(o)) return null;
            int k = o.IndexOf("\"IOPlatformUUID\"", System.StringComparison.Ordinal); if (k < 0) return null;
            int e = o.IndexOf('=', k + 16); int q1 = o.IndexOf('"', e + 1); int q2 = q1 >= 0 ? o.IndexOf('"', q1 + 1) : -1;
            return q2 > q1 ? o.Substring(q1 + 1, q2 - q1 - 1) : null;
        }
        static string WindowsMachineGuid()
        {
            try
            {
                var hklm = new System.IntPtr(unchecked((int)0x80000002));
                int size = 0;
                // The first call passes a null buffer only to learn the size in bytes. The flags
                // accept a string value only and read the 64-bit registry view even from a 32-bit
                // process.
                if (RegGetValueW(hklm, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid", RRF_RT_REG_SZ | RRF_SUBKEY_WOW6464KEY, System.IntPtr.Zero, null, ref size) != 0 || size <= 0) return null;
                var buf = new byte[size];
                if (RegGetValueW(hklm, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid", RRF_RT_REG_SZ | RRF_SUBKEY_WOW6464KEY, System.IntPtr.Zero, buf, ref size) != 0) return null;
                // The size includes the UTF-16 terminator, which is trimmed off after decoding.
                return System.Text.Encoding.Unicode.GetString(buf, 0, size).TrimEnd('\0').Trim();
            }
            catch { return null; }
        }
        static string WindowsSmbiosUuid()
        {
            try
            {
                // Same two-call pattern: query the required size, then fill a buffer of that size.
                uint need = GetSystemFirmwareTable(0x52534D42, 0, null, 0);
                if (need == 0) return null;
                var buf = new byte[(int)need];
                if (GetSystemFirmwareTable(0x52534D42, 0, buf, need) == 0) return null;
                if (buf.Length < 8) return null;
                // The buffer starts with an 8-byte header; the int at offset 4 gives the length of
                // the structure table that follows.
                int tableBytes = BitConverter.ToInt32(buf, 4);
                int p = 8, end = Math.Min(buf.Length, 8 + Math.Max(0, tableBytes));
                while (p + 4 <= end)
                {
                    // Each structure starts with its type byte and its formatted-length byte. A
                    // length below 4 cannot hold even a header, so the walk stops.
                    byte type = buf[p]; byte len = buf[p + 1];
                    if (len < 4) break;
                    // In type 1 the 16 UUID bytes start at offset 8. They are emitted as 32 hex
                    // digits in raw byte order. All-zero or all-0xFF values are treated as
                    // placeholders and rejected.
                    if (type == 1 && p + 8 + 16 <= end)
                    {
                        var raw = new byte[16]; Array.Copy(buf, p + 8, raw, 0, 16);
                        bool allZero = true, allFF = true;
                        foreach (byte b in raw) { if (b != 0) allZero = false; if (b != 0xFF) allFF = false; }
                        if (allZero || allFF) return null;
                        var sb = new System.Text.StringBuilder(32);
                        foreach (byte b in raw) sb.Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                        return sb.ToString();
                    }
                    // Type 127 marks the end of the table.
                    if (type == 127) break;
                    int q = p + len;
                    while (q + 1 < end && !(buf[q] == 0 && buf[q + 1] == 0)) q++;
                    p = q + 2;
                }
            }
            catch { }
            return null;
        }
    }
}
