using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MuLauncher.Core
{
    /// <summary>
    /// Проверка прав: запущен ли лаунчер от имени администратора и требует ли
    /// манифест целевого exe повышения прав.
    /// </summary>
    public static class Elevation
    {
        const uint LOAD_LIBRARY_AS_DATAFILE = 0x2;
        const int RT_MANIFEST = 24;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryEx(string file, IntPtr h, uint flags);
        [DllImport("kernel32")]
        static extern bool FreeLibrary(IntPtr h);
        [DllImport("kernel32")]
        static extern IntPtr FindResource(IntPtr h, IntPtr name, IntPtr type);
        [DllImport("kernel32")]
        static extern IntPtr LoadResource(IntPtr h, IntPtr res);
        [DllImport("kernel32")]
        static extern IntPtr LockResource(IntPtr data);
        [DllImport("kernel32")]
        static extern uint SizeofResource(IntPtr h, IntPtr res);

        /// <summary>Есть ли у процесса полные права администратора (с поднятым токеном UAC).</summary>
        public static bool IsElevated()
        {
            try
            {
                using (System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    System.Security.Principal.WindowsPrincipal wp = new System.Security.Principal.WindowsPrincipal(id);
                    return wp.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Требует ли exe запуска от имени администратора (читает manifest-ресурс).
        /// </summary>
        public static bool RequiresAdmin(string exePath)
        {
            IntPtr lib = IntPtr.Zero;
            try
            {
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
                lib = LoadLibraryEx(exePath, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
                if (lib == IntPtr.Zero) return false;    // not a PE file
                IntPtr res = FindResource(lib, (IntPtr)1 /* resource id 1 */, (IntPtr)RT_MANIFEST);
                if (res == IntPtr.Zero) return false;
                uint size = SizeofResource(lib, res);
                IntPtr data = LockResource(LoadResource(lib, res));
                if (data == IntPtr.Zero || size == 0) return false;
                byte[] bytes = new byte[size];
                Marshal.Copy(data, bytes, 0, (int)size);
                string txt = System.Text.Encoding.UTF8.GetString(bytes);
                return txt.IndexOf("requireAdministrator", StringComparison.OrdinalIgnoreCase) >= 0
                    || txt.IndexOf("highestAvailable", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception e)
            {
                Log.Warn("манифест " + exePath + " не прочитан: " + e.Message);
                return false;
            }
            finally { if (lib != IntPtr.Zero) FreeLibrary(lib); }
        }
    }
}
