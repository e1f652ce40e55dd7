/*
 * Finds other processes that hold handles to a game process with access to its memory. FindOpeners
 * fetches the system-wide handle table and duplicates each qualifying handle of another process
 * into this one to learn which process it points at. Owners whose handle targets a game pid are
 * described once through Describe, with name, image path and signature status. Handles opened
 * along the way are closed before returning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using MuLauncher.Core.Platform;

namespace MuLauncher.Core
{
    /// <summary>
    /// Кто держит открытым процесс игры: таблица дескрипторов системы (NtQuerySystemInformation,
    /// SystemExtendedHandleInformation), дубликат каждого чужого дескриптора процесса и сверка
    /// его pid с pid'ами игры. Любой сбой — пустой список.
    /// </summary>
    public static class MemoryScan
    {
        const int SystemExtendedHandleInformation = 64;
        const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;
        const uint PROCESS_DUP_HANDLE = 0x0040, PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, PROCESS_VM_WRITE = 0x0020;
        const uint DUPLICATE_SAME_ACCESS = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        struct HandleEntry
        {
            public IntPtr Object;
            public UIntPtr UniqueProcessId;
            public UIntPtr HandleValue;
            public uint GrantedAccess;
            public ushort CreatorBackTraceIndex;
            public ushort ObjectTypeIndex;
            public uint HandleAttributes;
            public uint Reserved;
        }

        [DllImport("ntdll.dll")] static extern uint NtQuerySystemInformation(int cls, IntPtr info, int len, out int retLen);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DuplicateHandle(IntPtr srcProc, IntPtr src, IntPtr dstProc, out IntPtr dst, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", SetLastError = true)] static extern int GetProcessId(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        public static List<ProcessOpener> FindOpeners(ICollection<int> gamePids, HashSet<string> allowNames)
        {
            var result = new List<ProcessOpener>();
            if (gamePids == null || gamePids.Count == 0) return result;
            IntPtr buf = IntPtr.Zero;
            try
            {
                // The table size is not known in advance. The buffer starts at 1 MiB; on a length
                // mismatch it is freed and regrown to twice its size or the reported length plus
                // 64 KiB, whichever is larger. Any other status ends the loop.
                int len = 1 << 20, ret;
                uint st;
                while (true)
                {
                    buf = Marshal.AllocHGlobal(len);
                    st = NtQuerySystemInformation(SystemExtendedHandleInformation, buf, len, out ret);
                    if (st != STATUS_INFO_LENGTH_MISMATCH) break;
                    Marshal.FreeHGlobal(buf); buf = IntPtr.Zero;
                    len = Math.Max(len * 2, ret + 65536);
                }
                if (st != 0) { Log.Warn("скан памяти: NtQuerySystemInformation 0x" + st.ToString("x8")); return result; }

                // The count sits in the first pointer-sized field, and entries start after two
                // such fields.
                long count = Marshal.ReadIntPtr(buf).ToInt64();
                int size = Marshal.SizeOf(typeof(HandleEntry));
                IntPtr first = buf + IntPtr.Size * 2;
                int self = Process.GetCurrentProcess().Id;
                var seen = new Dictionary<int, ProcessOpener>();
                var owners = new Dictionary<int, IntPtr>();
                try
                {
                    for (long i = 0; i < count; i++)
                    {
                        var e = (HandleEntry)Marshal.PtrToStructure(first + (int)(i * size), typeof(HandleEntry));
                        int owner = (int)e.UniqueProcessId.ToUInt64();
                        // Handles held by this launcher, by pids 0 to 4 and by the game's own
                        // processes are skipped.
                        if (owner == self || owner <= 4 || gamePids.Contains(owner)) continue;
                        // только дескрипторы с доступом к памяти процесса (чтение 0x10 / запись 0x20)
                        if ((e.GrantedAccess & 0x30) == 0) continue;
                        IntPtr op;
                        // Each owner is opened once with duplicate rights and the result is
                        // cached, including a zero handle, so an owner that cannot be opened is
                        // not retried for each of its handles. The finally below closes every
                        // cached handle.
                        if (!owners.TryGetValue(owner, out op)) owners[owner] = op = OpenProcess(PROCESS_DUP_HANDLE, false, owner);
                        if (op == IntPtr.Zero) continue;
                        IntPtr dup;
                        // The copy in this process exists only so GetProcessId can tell which
                        // process the handle refers to, and it is closed right after.
                        if (!DuplicateHandle(op, (IntPtr)(long)e.HandleValue.ToUInt64(), GetCurrentProcess(), out dup, 0, false, DUPLICATE_SAME_ACCESS)) continue;
                        int target = GetProcessId(dup);
                        CloseHandle(dup);
                        if (target == 0 || !gamePids.Contains(target)) continue;
                        ProcessOpener o;
                        if (!seen.TryGetValue(owner, out o))
                        {
                            o = Describe(owner);
                            // A null entry in seen marks an owner that vanished or whose
                            // lowercased name is in allowNames, so Describe runs once per owner
                            // and its later handles are skipped; allowNames therefore has to hold
                            // lowercase names.
                            if (o == null || (allowNames != null && allowNames.Contains(o.Name.ToLowerInvariant()))) { seen[owner] = null; continue; }
                            seen[owner] = o;
                            result.Add(o);
                        }
                        // One handle with write access is enough to mark the opener as able to
                        // write.
                        if (o != null && (e.GrantedAccess & PROCESS_VM_WRITE) != 0) o.CanWrite = true;
                    }
                }
                finally { foreach (var h in owners.Values) if (h != IntPtr.Zero) CloseHandle(h); }
            }
            catch (Exception ex) { Log.Warn("скан памяти недоступен: " + ex.GetType().Name + ": " + ex.Message); result.Clear(); }
            finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
            return result;
        }

        private static ProcessOpener Describe(int pid)
        {
            var o = new ProcessOpener { Pid = pid };
            // A process that has exited or whose name cannot be read is left out entirely; a
            // failed path query only leaves Path unset.
            try { o.Name = Process.GetProcessById(pid).ProcessName; } catch { return null; }
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h != IntPtr.Zero)
            {
                try
                {
                    var sb = new StringBuilder(1024); int n = sb.Capacity;
                    if (QueryFullProcessImageName(h, 0, sb, ref n)) o.Path = sb.ToString();
                }
                finally { CloseHandle(h); }
            }
            string pub;
            o.ValidlySigned = Signature.Check(o.Path, out pub);
            o.Publisher = pub ?? "";
            return o;
        }
    }
}
