/*
 * Turns a game client's top-level window into a borderless, launcher-owned window, keeps it
 * placed, sized, shown and focused, and puts it back on detach. Each client number maps to an
 * Embedded record that holds the handle and the style, owner and rectangle captured by Attach,
 * which Restore writes back. Windows the client created inside the launcher itself (AdoptChild)
 * are marked Native: only their position and activation are handled, in parent-relative
 * coordinates. Attach or AdoptChild must come first; Place, Resize, SetVisible, Focus and Reassert
 * ignore clients without a record, and Detach, DetachAll or Forget end the embedding.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MuLauncher.Core
{
    /// <summary>
    /// Встраивание окна клиента в окно лаунчера: снятие рамки, смена владельца,
    /// размещение, размер, фокус и возврат окна в обычный режим.
    /// </summary>
    public class GameEmbedder
    {
        const int GWL_STYLE      = -16;
        const int GWL_EXSTYLE    = -20;
        /// <summary>
        /// On a top-level window this index sets the owner, not a parent, so the window stays
        /// top-level and is placed in screen coordinates.
        /// </summary>
        const int GWLP_HWNDPARENT = -8;
        const int WS_CAPTION = 0x00C00000;
        // рамка и кнопки окна снимаются при встраивании;
        // возвращаются при отцеплении (Restore)
        const int WS_THICKFRAME  = 0x00040000;
        const int WS_MINIMIZEBOX = 0x00020000;
        const int WS_MAXIMIZEBOX = 0x00010000;
        const int WS_SYSMENU     = 0x00080000;
        /// <summary>
        /// Removing WS_EX_APPWINDOW and adding WS_EX_TOOLWINDOW takes the window's button off the
        /// taskbar.
        /// </summary>
        const int WS_EX_APPWINDOW = 0x00040000;
        const int WS_EX_TOOLWINDOW = 0x00000080;

        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        /// <summary>
        /// Used by SetVisible, so showing an embedded window does not steal activation from the
        /// launcher.
        /// </summary>
        const int SW_SHOWNOACTIVATE = 4;

        const int WM_ACTIVATE = 0x0006;
        const int WM_SETFOCUS = 0x0007;
        const int WM_ACTIVATEAPP = 0x001C;
        const int WM_NCACTIVATE = 0x0086;
        const int WA_CLICKACTIVE = 0x0002;

        const uint SWP_NOSIZE       = 0x0001;
        const uint SWP_NOMOVE       = 0x0002;
        const uint SWP_NOZORDER     = 0x0004;
        const uint SWP_NOACTIVATE   = 0x0010;
        /// <summary>
        /// Makes Windows recompute the non-client area after a style change; without it a removed
        /// caption can remain drawn.
        /// </summary>
        const uint SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] static extern IntPtr SetFocus(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll", SetLastError = true)] static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// These entry points exist only in 64-bit user32; the wrappers at the end route 32-bit
        /// processes to GetWindowLong and SetWindowLong.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")] static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")] static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// One record per embedded client, created by Attach or AdoptChild and read by every other
        /// instance method.
        /// </summary>
        class Embedded
        {
            public IntPtr Window;
            public IntPtr OldOwner;
            public int    OldStyle;
            public int    OldExStyle;
            public RECT   OldRect;        // прямоугольник окна до встраивания, чтобы восстановить
            public int    FrameW, FrameH; // разница между внешним и клиентским размером окна
            public bool   Native;         // окно создано клиентом внутри лаунчера (-embed):
            // стиль, владельца и размер лаунчер не трогает
        }
        /// <summary>
        /// Keyed by GameClient.Number, so a second Attach for the same number does not create a
        /// second record.
        /// </summary>
        readonly Dictionary<int, Embedded> _byNumber = new Dictionary<int, Embedded>();
        /// <summary>
        /// The last owner given to Attach; Reassert restores it to every non-native window.
        /// </summary>
        IntPtr _owner = IntPtr.Zero;

        public bool IsEmbedded(GameClient c)
        {
            return c != null && _byNumber.ContainsKey(c.Number);
        }

        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>Поиск дочернего окна процесса с этим pid внутри окна host.</summary>
        public static IntPtr FindChildOf(IntPtr host, int pid)
        {
            if (host == IntPtr.Zero) return IntPtr.Zero;
            IntPtr found = IntPtr.Zero;
            try
            {
                // EnumChildWindows walks all descendants and the callback returns false at the
                // first window owned by pid, which stops the walk; without a match found stays
                // zero.
                EnumChildWindows(host, (h, l) => {
                    uint p; GetWindowThreadProcessId(h, out p);
                    if ((int)p == pid) { found = h; return false; }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return found;
        }

        /// <summary>Принимает окно клиента, которое уже создано внутри окна лаунчера (-embed):
        /// запоминает его как встроенное, ничего в нём не меняя.</summary>
        public void AdoptChild(GameClient c, IntPtr hwnd)
        {
            // A second adopt, or adopting a client already attached, is ignored and keeps the
            // existing record.
            if (c == null || hwnd == IntPtr.Zero || _byNumber.ContainsKey(c.Number)) return;
            _byNumber[c.Number] = new Embedded { Window = hwnd, Native = true };
            // Only the handle is recorded, so Restore later leaves this window exactly as the
            // client made it.
            c.NativeEmbed = true;
            Log.Info("клиент " + c.Number + " создан внутри окна лаунчера (-embed)");
        }

        /// <summary>Спрятать окно клиента заранее, до встраивания, чтобы оно не мелькало.</summary>
        public static void HideEarly(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return;
            // Hiding before Attach avoids a framed window flashing on screen while the client
            // starts.
            try { ShowWindow(hwnd, SW_HIDE); } catch { }
        }

        /// <summary>Размер клиентской области окна клиента.</summary>
        public static bool TryGetSize(GameClient c, out int width, out int height)
        {
            // Reads c.Window directly rather than the record, so it also works for clients that
            // are not embedded.
            width = height = 0;
            IntPtr w = c != null ? c.Window : IntPtr.Zero;
            if (w == IntPtr.Zero) return false;
            RECT r;
            if (!GetClientRect(w, out r)) return false;
            width  = r.Right - r.Left;
            height = r.Bottom - r.Top;
            // A collapsed or minimized client area of zero width or height reports false.
            return width > 0 && height > 0;
        }

        /// <summary>Внешний размер окна клиента (вместе с рамкой).</summary>
        public static bool TryGetWindowSize(GameClient c, out int width, out int height)
        {
            width = height = 0;
            IntPtr w = c != null ? c.Window : IntPtr.Zero;
            if (w == IntPtr.Zero) return false;
            RECT r;
            if (!GetWindowRect(w, out r)) return false;
            width  = r.Right - r.Left;
            height = r.Bottom - r.Top;
            return width > 0 && height > 0;
        }

        /// <summary>
        /// Повторно выставляет встроенному окну то, что клиент мог вернуть сам:
        /// снятую рамку, владельца и место.
        /// </summary>
        public void Reassert(GameClient c, int screenX, int screenY, int childX, int childY)
        {
            Embedded e;
            if (c == null || !_byNumber.TryGetValue(c.Number, out e)) return;
            IntPtr w = e.Window;
            if (w == IntPtr.Zero || !IsWindow(w)) return;
            // Native windows live in launcher coordinates, so only childX/childY apply to them.
            if (e.Native)
            {
                // окно создано клиентом внутри лаунчера (-embed):
                // лаунчер поправляет ТОЛЬКО место.
                try { SetWindowPos(w, IntPtr.Zero, childX, childY, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE); }
                catch { }
                return;
            }
            try
            {
                bool frame = false;
                int s = GetWindowLong(w, GWL_STYLE);
                // Clears caption, sizing border, minimize/maximize boxes and system menu, keeping
                // every other style bit.
                int frameless = s & ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU);
                // The style is rewritten only when a caption or sizing border has come back; frame
                // then forces a frame recalculation below.
                if ((s & (WS_CAPTION | WS_THICKFRAME)) != 0) { SetWindowLong(w, GWL_STYLE, frameless); frame = true; }

                // The owner is reset only when it differs from the launcher, so a steady state
                // sends no call.
                if (_owner != IntPtr.Zero && GetWindowLongPtr(w, GWLP_HWNDPARENT) != _owner)
                { SetWindowLongPtr(w, GWLP_HWNDPARENT, _owner); frame = true; }

                RECT r;
                if (GetWindowRect(w, out r))
                {
                    // Moves only when the window is off target, so calling Reassert repeatedly
                    // does not issue a SetWindowPos each time.
                    if (r.Left != screenX || r.Top != screenY)
                        SetWindowPos(w, IntPtr.Zero, screenX, screenY, 0, 0,
                            SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | (frame ? SWP_FRAMECHANGED : 0));
                    else if (frame)
                        SetWindowPos(w, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED | SWP_NOACTIVATE);
                }
                else if (frame)
                    SetWindowPos(w, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED | SWP_NOACTIVATE);
            }
            catch { }
        }

        /// <summary>
        /// Встраивание: запоминает прежние стиль, владельца и место окна клиента,
        /// снимает рамку, прячет из панели задач и делает owner владельцем окна.
        /// </summary>
        public bool Attach(GameClient c, IntPtr owner)
        {
            if (c == null || owner == IntPtr.Zero) return false;
            // A client that is already embedded returns true unchanged, keeping the state captured
            // the first time.
            if (_byNumber.ContainsKey(c.Number)) return true;
            IntPtr w = c.Window;
            if (w == IntPtr.Zero) return false;

            try
            {
                Embedded e = new Embedded();
                e.Window = w;
                e.OldOwner    = GetWindowLongPtr(w, GWLP_HWNDPARENT);
                e.OldStyle    = GetWindowLong(w, GWL_STYLE);
                e.OldExStyle  = GetWindowLong(w, GWL_EXSTYLE);
                // Captured before hiding and restyling, so Restore can return the window to its
                // original geometry.
                GetWindowRect(w, out e.OldRect);
                RECT cr;
                if (GetClientRect(w, out cr))
                {
                    // Example: an 816x639 window with an 800x600 client area gives FrameW 16 and
                    // FrameH 39.
                    e.FrameW = (e.OldRect.Right - e.OldRect.Left) - (cr.Right - cr.Left);
                    e.FrameH = (e.OldRect.Bottom - e.OldRect.Top) - (cr.Bottom - cr.Top);
                }
                // Сначала прячем, потом перестраиваем стиль.
                ShowWindow(w, SW_HIDE);

                // The same mask Reassert uses, so both agree on what counts as the frame.
                int frameless = e.OldStyle & ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU);
                SetWindowLong(w, GWL_STYLE, frameless);

                // Example: an ex-style with WS_EX_APPWINDOW set loses that bit and gains
                // WS_EX_TOOLWINDOW.
                int offTaskbar = (e.OldExStyle & ~WS_EX_APPWINDOW) | WS_EX_TOOLWINDOW;
                SetWindowLong(w, GWL_EXSTYLE, offTaskbar);

                // Once owned by the launcher, the window stays above it in z-order and is
                // minimized together with it.
                SetWindowLongPtr(w, GWLP_HWNDPARENT, owner);

                // Overwritten by every Attach, so all embedded windows are reasserted against the
                // latest owner.
                _owner = owner;

                SetWindowPos(w, IntPtr.Zero, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED | SWP_NOACTIVATE);

                // The record is added only after every step has succeeded.
                _byNumber[c.Number] = e;
                Log.Info("клиент " + c.Number + " прицеплен к окну лаунчера");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("встраивание клиента " + c.Number + ": " + ex.Message);
                return false;
            }
        }

        public void Place(GameClient c, int screenX, int screenY, int childX, int childY)
        {
            Embedded e;
            if (c == null || !_byNumber.TryGetValue(c.Number, out e)) return;
            try
            {
                // окно, созданное внутри лаунчера, ставится в координатах родителя, прочие — в экранных
                int px = e.Native ? childX : screenX;
                int py = e.Native ? childY : screenY;
                // Only the position changes; size, z-order and activation are left as they are.
                SetWindowPos(e.Window, IntPtr.Zero, px, py, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
            catch { }
        }

        /// <summary>Толщина рамки, вычисленная при встраивании окна.</summary>
        public bool TryGetFrame(GameClient c, out int frameW, out int frameH)
        {
            frameW = frameH = 0;
            Embedded e;
            if (c == null || !_byNumber.TryGetValue(c.Number, out e)) return false;
            // Native windows report zero, since AdoptChild never measures a frame.
            frameW = e.FrameW; frameH = e.FrameH;
            return true;
        }

        /// <summary>
        /// Меняет размер встроенного окна, не двигая и не активируя его.
        /// </summary>
        public void Resize(GameClient c, int width, int height)
        {
            Embedded e;
            if (c == null || !_byNumber.TryGetValue(c.Number, out e)) return;
            // A zero or negative size is ignored rather than passed to Windows.
            if (width <= 0 || height <= 0) return;
            try
            {
                // The width and height are the outer window size, including any frame the window
                // still has.
                SetWindowPos(e.Window, IntPtr.Zero, 0, 0, width, height,
                    SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
            catch { }
        }

        public void SetVisible(GameClient c, bool visible)
        {
            Embedded e;
            if (c == null || !_byNumber.TryGetValue(c.Number, out e)) return;
            try
            {
                ShowWindow(e.Window, visible ? SW_SHOWNOACTIVATE : SW_HIDE);
                // A shown window is also given focus, using the path that fits its kind.
                if (visible) Focus(c);
            }
            catch { }
        }

        public void Focus(GameClient c)
        {
            Embedded e;
            if (c == null || !_byNumber.TryGetValue(c.Number, out e)) return;
            IntPtr w = e.Window;
            if (w == IntPtr.Zero || !IsWindow(w)) return;
            if (e.Native)
            {
                // окно другого процесса внутри лаунчера (-embed): вместо SetForegroundWindow
                // шлём ему сообщения активации и фокуса напрямую.
                try
                {
                    // The id is passed as lParam of WM_ACTIVATEAPP below.
                    uint tid = GetCurrentThreadId();      // UI-поток лаунчера
                    // SendMessage waits for the client to handle each message, so activation
                    // painting, activation, app activation and focus arrive in this order.
                    SendMessage(w, WM_NCACTIVATE, new IntPtr(1), IntPtr.Zero);
                    SendMessage(w, WM_ACTIVATE, new IntPtr(WA_CLICKACTIVE), IntPtr.Zero);
                    SendMessage(w, WM_ACTIVATEAPP, new IntPtr(1), new IntPtr(tid));
                    SendMessage(w, WM_SETFOCUS, IntPtr.Zero, IntPtr.Zero);
                }
                catch { }
                return;
            }
            try
            {
                // Top-level windows owned by the launcher are raised and made foreground instead.
                BringWindowToTop(w);
                SetForegroundWindow(w);
            }
            catch { }
        }

        public void Detach(GameClient c)
        {
            Embedded e;
            if (c == null || !_byNumber.TryGetValue(c.Number, out e)) return;
            // The record is removed before Restore, so it is gone even if the restore fails.
            _byNumber.Remove(c.Number);
            Restore(e);
        }

        /// <summary>
        /// Убрать запись без Restore: процесс уже вышел, окно разрушено.
        /// </summary>
        public void Forget(int number)
        {
            _byNumber.Remove(number);
        }

        /// <summary>
        /// Вернуть все встроенные окна в обычный режим и забыть их.
        /// </summary>
        public void DetachAll()
        {
            // Iterates over a copy of the values; the dictionary is cleared only after every
            // window has been restored.
            foreach (Embedded e in new List<Embedded>(_byNumber.Values))
            {
                Restore(e);
            }
            _byNumber.Clear();
        }

        void Restore(Embedded e)
        {
            try
            {
                if (e.Native) return;   // окно создано клиентом внутри лаунчера — не трогаем
                // A destroyed window is skipped, since it has nothing left to restore.
                if (!IsWindow(e.Window)) return;
                SetWindowLongPtr(e.Window, GWLP_HWNDPARENT, e.OldOwner);
                SetWindowLong(e.Window, GWL_STYLE, e.OldStyle);
                SetWindowLong(e.Window, GWL_EXSTYLE, e.OldExStyle);
                // One call puts back the old rectangle and, through SWP_FRAMECHANGED, redraws the
                // frame of the restored style.
                SetWindowPos(e.Window, IntPtr.Zero,
                    e.OldRect.Left, e.OldRect.Top, e.OldRect.Right - e.OldRect.Left, e.OldRect.Bottom - e.OldRect.Top,
                    SWP_NOZORDER | SWP_FRAMECHANGED);
                // Attach hid the window, so it is shown explicitly here.
                ShowWindow(e.Window, SW_SHOW);
                Log.Info("окно клиента возвращено в обычный режим");
            }
            catch (Exception ex) { Log.Warn("возврат окна клиента: " + ex.Message); }
        }

        static IntPtr GetWindowLongPtr(IntPtr hWnd, int index)
        {
            // In a 32-bit process a pointer fits in an int, so the 32-bit call returns the full
            // value.
            if (IntPtr.Size != 8) return (IntPtr)GetWindowLong(hWnd, index);
            return GetWindowLongPtr64(hWnd, index);
        }
        static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value)
        {
            // ToInt32 is safe only in a 32-bit process, where the handle fits in an int.
            if (IntPtr.Size != 8) return (IntPtr)SetWindowLong(hWnd, index, value.ToInt32());
            return SetWindowLongPtr64(hWnd, index, value);
        }
    }
}
