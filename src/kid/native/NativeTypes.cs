namespace kid.native {
    /// <summary>
    /// ShowWindow() の Flags パラメータ
    /// </summary>
    public enum SW : int {
        HIDE = 0,
        SHOWNORMAL = 1,
        SHOWMINIMIZED = 2,
        SHOWMAXIMIZED = 3,
        SHOWNOACTIVATE = 4,
        SHOW = 5,
        MINIMIZE = 6,
        SHOWMINNOACTIVE = 7,
        SHOWNA = 8,
        RESTORE = 9,
        SHOWDEFAULT = 10,
    }

    /// <summary>
    /// Mirrors the Win32 WINDOWPLACEMENT, and length has to be set to the structure size before it
    /// is passed to the native API.
    /// </summary>
    [System.Serializable()]
    [ProtoBuf.ProtoContract]
    public struct WINDOWPLACEMENT {
        /// <summary>
        /// Specifies the length, in bytes, of the structure. 
        /// The caller must set this to sizeof(WINDOWPLACEMENT).
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int length;
        /// <summary>
        /// Specifies flags that control the position of the minimized window and the method by which the window is restored.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public int flags;
        /// <summary>
        /// The current show state of the window.
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public SW showCmd;
        /// <summary>
        /// The coordinates of the window's upper-left corner when the window is minimized.
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public POINT minPosition;
        /// <summary>
        /// The coordinates of the window's upper-left corner when the window is maximized.
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public POINT maxPosition;
        /// <summary>
        /// The window's coordinates when the window is in the restored position.
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public RECT normalPosition;
    }

    /// <summary>C++ の 64 ビット POINT 構造体（出力専用）</summary>
    public struct POINT32{
	    /// <summary>ポイントの x 座標</summary>
	    public System.UInt32 X;
	    /// <summary>ポイントの y 座標</summary>
	    public System.UInt32 Y;
    }

    /// <summary>SHFileOperation()関数で使用</summary>
    public struct SHFILEOPSTRUCT {
        /// <summary>
        /// Field order follows the native SHFILEOPSTRUCT layout, so fields must not be reordered.
        /// </summary>
        public System.IntPtr hwnd;
        public FOFunc wFunc;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pFrom;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pTo;
        public FOFlags fFlags;
        public bool fAnyOperationsAborted;
        public System.IntPtr hNameMappings;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string lpszProgressTitle;
    }
    public enum FOFunc : uint
    {
        FO_MOVE = 0x01,
        FO_COPY = 0x02,
        FO_DELETE = 0x03, 
        FO_RENAME = 0x04, 
    }

    public enum FOFlags : ushort {
        FOF_MULTIDESTFILES = 0x001,
        FOF_CONFIRMMOUSE = 0x002,
        FOF_SILENT = 0x004,
        FOF_RENAMEONCOLLISION = 0x008,
        FOF_NOCONFIRMATION = 0x010,
        FOF_WANTMAPPINGHANDLE = 0x020,
        FOF_ALLOWUNDO = 0x040,
        FOF_FILESONLY = 0x080, 
        FOF_SIMPLEPROGRESS = 0x100,
        FOF_NOCONFIRMMKDIR = 0x200,
        FOF_NOERRORUI = 0x400,
        FOF_NOCOPYSECURITYATTRIBS = 0x800,
        FOF_NORECURSION = 0x1000,
        FOF_NO_CONNECTED_ELEMENTS = 0x2000,
        FOF_WANTNUKEWARNING = 0x4000,
        FOF_NORECURSEREPARSE = 0x8000
    }
    // --------------------------------------------
    // キー入力のシミュレーション
    // --------------------------------------------
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    public struct INPUT
    {
        /// <summary>
        /// Mouse, keyboard and hardware data share offset 4, the way a union does, and type selects
        /// which one is valid. The fixed offset of 4 matches only the 32-bit layout.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)]
        public int type;
        [System.Runtime.InteropServices.FieldOffset(4)]
        public MOUSEINPUT mi;
        [System.Runtime.InteropServices.FieldOffset(4)]
        public KEYBDINPUT ki;
        [System.Runtime.InteropServices.FieldOffset(4)]
        public HARDWAREINPUT hi;
    }
    public enum INPUT_EVENT
    {
	    INPUT_MOUSE = 0,
	    INPUT_KEYBOARD = 1,
	    INPUT_HARDWARE = 2,
    }
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public int dwFlags;
        public int time;
        public int dwExtraInfo;
    }
    public struct KEYBDINPUT
    {
        public short wVk;
        public short wScan;
        public int dwFlags;
        public int time;
        public int dwExtraInfo;
    }
    public enum KEY_EVENT
    {
        KEYEVENTF_KEYDOWN = 0x0000,
        KEYEVENTF_EXTENDEDKEY = 0x0001,
        KEYEVENTF_KEYUP = 0x0002,
    }
    public struct HARDWAREINPUT
    {
        public int uMsg;
        public short wParamL;
        public short wParamH;
    }

}
