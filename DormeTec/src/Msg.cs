/*
 * Shows a MessageBox centred over its owner form rather than where Windows places it. Show
 * installs a CBT hook on the current thread just before MessageBox.Show. The hook callback catches
 * the dialog's first activation, removes itself and passes the dialog window to Center. Center
 * moves the dialog over the owner while keeping it inside that screen's working area.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DormeTec {
    internal static class Msg {
        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        private struct Rect {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out Rect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after,
                                                int x, int y, int w, int h, uint flags);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        public static DialogResult Show(Form owner, string text) {
            return Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(Form owner, string text,
                                        MessageBoxButtons buttons,
                                        MessageBoxIcon icon,
                                        MessageBoxDefaultButton def) {
            // Captured by the callback so it can unhook itself; zero means the hook is not
            // installed or was already removed.
            IntPtr hook = IntPtr.Zero;
            HookProc proc = delegate(int code, IntPtr window, IntPtr lParam) {
                // Copied before unhooking so CallNextHookEx still receives the handle the call
                // came through.
                IntPtr chained = hook;
                // Code 5 is HCBT_ACTIVATE, so the first window activated while the hook is live,
                // the message box, is centred once and later events pass straight through.
                if (code == 5 && hook != IntPtr.Zero) {
                    UnhookWindowsHookEx(hook);
                    hook = IntPtr.Zero;
                    Center(window, owner);
                }
                return CallNextHookEx(chained, code, window, lParam);
            };
            // Hook id 5 is WH_CBT, limited to this thread so only windows created here are seen.
            hook = SetWindowsHookEx(5, proc, IntPtr.Zero, GetCurrentThreadId());
            try {
                return MessageBox.Show(owner, text, "PRINT-PDF-RemoteAdmin.pl",
                                       buttons, icon, def);
            }
            finally {
                // Removes the hook if the dialog never activated, and GC.KeepAlive keeps the
                // delegate reachable until here so native code cannot call a collected callback.
                if (hook != IntPtr.Zero)
                    UnhookWindowsHookEx(hook);
                GC.KeepAlive(proc);
            }
        }

        private static void Center(IntPtr window, Form owner) {
            Rect ownerRect, rect;
            if (!GetWindowRect(owner.Handle, out ownerRect) ||
                !GetWindowRect(window, out rect))
                return;
            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;
            Rectangle area = Screen.FromHandle(owner.Handle).WorkingArea;
            // Centres on the owner and then clamps to the working area; an owner spanning 100 to
            // 900 with dialog width 300 gives 350, but an area ending at 600 makes it 300.
            int x = Math.Max(area.Left, Math.Min(area.Right - w,
                ((ownerRect.Left + ownerRect.Right) - w) / 2));
            int y = Math.Max(area.Top, Math.Min(area.Bottom - h,
                ((ownerRect.Top + ownerRect.Bottom) - h) / 2));
            // Flags 0x0015 are SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE, so only the position
            // changes.
            SetWindowPos(window, IntPtr.Zero, x, y, 0, 0, 0x0015);
        }
    }
}
