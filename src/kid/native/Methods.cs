/*
 * Win32 interop helpers for the WPF program. POINT and RECT use sequential layout, so they match
 * the native structures, and they are also protobuf contracts, so the same values can be
 * serialised by tag number. Methods wraps user32 and shell32 calls. One helper brings another
 * process's window to the front, one synthesises a key press with SendInput, and one strips the
 * icon from a WPF window's title bar by changing its extended style and resending its frame. The
 * window-placement and file-operation imports are public for callers elsewhere; the rest stay
 * private behind these helpers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace kid.native {
    /// <summary>
    /// Win32 POINT
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [ProtoBuf.ProtoContract]
    public struct POINT {
        /// <summary>
        /// protobuf reads fields by these tag numbers, so renumbering them makes values serialised
        /// earlier land in the wrong field.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int X;
        [ProtoBuf.ProtoMember(2)]
        public int Y;
    }

    /// <summary>
    /// Win32 RECT
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [ProtoBuf.ProtoContract]
    public struct RECT {
        /// <summary>
        /// The declaration order Left, Top, Right, Bottom must stay as it is, because sequential
        /// layout maps it onto the native RECT.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int Left;
        [ProtoBuf.ProtoMember(2)]
        public int Top;
        [ProtoBuf.ProtoMember(3)]
        public int Right;
        [ProtoBuf.ProtoMember(4)]
        public int Bottom;
    }

    /// <summary>
    /// Win32 calls
    /// </summary>
    public static class Methods {
        /// <summary>
        /// The index -20 selects the extended style for GetWindowLong and SetWindowLong.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Adding the dialog-modal-frame extended style lets the title bar be drawn without an
        /// icon.
        /// </summary>
        private const int WS_EX_DLGMODALFRAME = 0x0001;
        /// <summary>
        /// Together these flags make SetWindowPos keep position, size and z-order and only
        /// recompute the frame.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;
        /// <summary>
        /// For WM_SETICON, wParam 0 names the small icon and 1 the big icon; an lParam of zero
        /// removes that icon.
        /// </summary>
        private const uint WM_SETICON = 0x0080;

        /// <summary>
        /// Brings another process's window to the front, restoring it when minimised.
        /// </summary>
        public static void WakeupWindow(IntPtr hWnd) {
            // A zero handle means there is no window to raise, so the method does nothing.
            if (hWnd == IntPtr.Zero) { return; }
            // SetForegroundWindow does not un-minimise, so a minimised window is restored first.
            // ShowWindowAsync posts the request without waiting for the other process's thread.
            if (IsIconic(hWnd)) {
                ShowWindowAsync(hWnd, (int)SW.RESTORE);
            }
            SetForegroundWindow(hWnd);
        }

        /// <summary>
        /// Presses the virtual key vk; with release true the key also goes up again.
        /// </summary>
        public static void SendKey(int vk, bool release) {
            // The array holds one key-down event, or key-down then key-up when release is true.
            INPUT[] inputs = new INPUT[release ? 2 : 1];
            inputs[0].type = (int)INPUT_EVENT.INPUT_KEYBOARD;
            inputs[0].ki.wVk = (short)vk;
            inputs[0].ki.dwFlags = (int)KEY_EVENT.KEYEVENTF_KEYDOWN;
            if (release) {
                inputs[1].type = (int)INPUT_EVENT.INPUT_KEYBOARD;
                inputs[1].ki.wVk = (short)vk;
                inputs[1].ki.dwFlags = (int)KEY_EVENT.KEYEVENTF_KEYUP;
            }
            // cbSize must be the marshalled size of INPUT, or SendInput rejects the array.
            SendInput(inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
        }

        /// <summary>
        /// Removes the icon from the window's title bar. Call it from SourceInitialized.
        /// </summary>
        public static void RemoveIcon(Window window) {
            // The handle exists only once the window source is initialised; before that it is zero
            // and every call below has no window to act on.
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int style = GetWindowLong(hwnd, GWL_EXSTYLE);
            // OR-ing keeps every extended style the window already has.
            SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_DLGMODALFRAME);
            // Clears the small icon.
            SendMessage(hwnd, WM_SETICON, new IntPtr(0), IntPtr.Zero);
            // Clears the big icon.
            SendMessage(hwnd, WM_SETICON, new IntPtr(1), IntPtr.Zero);
            // Without SWP_FRAMECHANGED the changed style would not show until the frame is next
            // redrawn.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }

        /// <summary>
        /// This import is public so callers can save and restore a window's position and state.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint SendInput(int nInputs, INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    }
}
