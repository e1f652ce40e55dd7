/*
 * Answers two questions before a process is started: whether the launcher itself runs elevated,
 * and whether an executable's embedded manifest asks for elevation. RequiresAdmin maps the file as
 * data, copies out its manifest resource and searches the text, and always releases the module in
 * finally.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace MuLauncher.Core
{
    public static class Elevation
    {
        /// <summary>
        /// The file is mapped for resource reading without running its code.
        /// </summary>
        const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        /// <summary>
        /// Passed to FindResource as an integer resource type, in the same way the id 1 is passed
        /// as a name.
        /// </summary>
        const int RT_MANIFEST = 24;

        /// <summary>
        /// Under UAC an administrator's unelevated token does not count as in the role, so this is
        /// true only when running elevated. Any failure reads as not elevated.
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// CharSet.Unicode selects the wide-character entry point, so paths with non-ASCII
        /// characters load correctly.
        /// </summary>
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

        public static bool RequiresAdmin(string exePath)
        {
            IntPtr lib = IntPtr.Zero;
            try
            {
                // A null, empty or missing path returns false without any Win32 call.
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
                lib = LoadLibraryEx(exePath, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
                if (lib == IntPtr.Zero) return false;

                // Resource id 1 is the manifest Windows reads when it creates a process from an
                // exe.
                IntPtr res = FindResource(lib, (IntPtr)1, (IntPtr)RT_MANIFEST);
                if (res == IntPtr.Zero) return false;

                uint sz = SizeofResource(lib, res);
                IntPtr data = LockResource(LoadResource(lib, res));
                // A zero-sized manifest is treated the same as a missing one.
                if (data == IntPtr.Zero || sz == 0) return false;

                // The resource memory belongs to the mapped module, so it is copied before
                // FreeLibrary in finally releases it.
                byte[] buf = new byte[sz];
                Marshal.Copy(data, buf, 0, (int)sz);
                // The bytes are decoded as UTF-8 before the case-insensitive search.
                string xml = Encoding.UTF8.GetString(buf);
                // This is a plain text search; highestAvailable counts too, since it elevates for
                // an administrator. A missing manifest or any failure means no admin rights are
                // needed.
                return xml.IndexOf("requireAdministrator", StringComparison.OrdinalIgnoreCase) >= 0
                    || xml.IndexOf("highestAvailable", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception e)
            {
                Log.Warn("манифест " + exePath + " не прочитан: " + e.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, once the module has
                // been loaded.
                if (lib != IntPtr.Zero) FreeLibrary(lib);
            }
        }
    }
}
