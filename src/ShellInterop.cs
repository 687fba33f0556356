/*
 * Holds COM interop declarations for the Windows shell link (shortcut) object: its Unicode
 * IShellLinkW interface, the IPersistFile interface used to load and save it, and the
 * WIN32_FIND_DATAW layout that GetPath fills. Both interfaces derive from IUnknown, so the runtime
 * calls their methods by vtable slot, and the declaration order must match the native order
 * exactly. Every method has PreserveSig, so failures come back as negative HRESULT ints and no
 * exception is thrown. Callers must check each return value themselves.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

internal static class ShellInterop
{
    /// <summary>
    /// Mirrors Win32 FILETIME, a 64-bit count of 100-nanosecond intervals split into halves;
    /// combine it as ((ulong)HighDateTime &lt;&lt; 32) | LowDateTime.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct FileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    /// <summary>
    /// Mirrors WIN32_FIND_DATAW. The Unicode charset makes the inline strings UTF-16, and field
    /// order and sizes must match exactly for native code to fill the struct correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    internal struct FindData
    {
        /// <summary>
        /// Win32 FILE_ATTRIBUTE_* bit flags.
        /// </summary>
        public uint FileAttributes;
        public FileTime CreationTime;
        public FileTime LastAccessTime;
        public FileTime LastWriteTime;
        /// <summary>
        /// The size is split into two 32-bit halves with the high part first; combine it as
        /// ((ulong)FileSizeHigh &lt;&lt; 32) | FileSizeLow.
        /// </summary>
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Reserved0;
        public uint Reserved1;
        /// <summary>
        /// Inline buffer of 260 characters, the Win32 MAX_PATH. When it is read back, the marshaler
        /// stops at the first null character.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
        /// <summary>
        /// Inline 14-character buffer for the short 8.3 form of the name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }

    // IPersistFile
    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPersistFile
    {
        /// <summary>
        /// GetClassID comes from the IPersist base and must stay first, because it takes the first
        /// slot after IUnknown.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetClassID(out System.Guid pClassID);

        // STDMETHOD(IsDirty)(THIS) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsDirty();

        // STDMETHOD(Load)(THIS_ LPCOLESTR pszFileName, DWORD dwMode) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);

        // STDMETHOD(Save)(THIS_ LPCOLESTR pszFileName, BOOL fRemember) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);

        // STDMETHOD(SaveCompleted)(THIS_ LPCOLESTR pszFileName) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);

        /// <summary>
        /// The out LPWStr string is copied from a native buffer, which the marshaler then frees
        /// with CoTaskMemFree.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
    }

    /// <summary>
    /// The Get methods that write into a StringBuilder need it created with at least the capacity
    /// passed as the matching cch argument, or the text may be cut off. SetDescription accepts
    /// null. Resolve takes a window handle, which may be IntPtr.Zero, together with SLR_* flags.
    /// </summary>
    [ComImport(), Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellLinkW
    {
        // STDMETHOD(GetPath)(LPSTR pszFile, int cchMaxPath, WIN32_FIND_DATA *pfd, DWORD fFlags) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetPath([Out(), MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, ref FindData pfd, uint fFlags);
        // STDMETHOD(GetIDList)(LPITEMIDLIST * ppidl) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetIDList(out System.IntPtr ppidl);
        // STDMETHOD(SetIDList)(LPCITEMIDLIST pidl) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetIDList(System.IntPtr pidl);
        // STDMETHOD(GetDescription)(LPSTR pszName, int cchMaxName) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDescription([Out(), MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxName);
        // STDMETHOD(SetDescription)(LPCSTR pszName) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string? pszName);

        // STDMETHOD(GetWorkingDirectory)(LPSTR pszDir, int cchMaxPath) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetWorkingDirectory([Out(), MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        // STDMETHOD(SetWorkingDirectory)(LPCSTR pszDir) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        // STDMETHOD(GetArguments)(LPSTR pszArgs, int cchMaxPath) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetArguments([Out(), MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        // STDMETHOD(SetArguments)(LPCSTR pszArgs) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

        // STDMETHOD(GetHotkey)(WORD *pwHotkey) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetHotkey(out ushort pwHotkey);
        // STDMETHOD(SetHotkey)(WORD wHotkey) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetHotkey(ushort pwHotkey);

        // STDMETHOD(GetShowCmd)(int *piShowCmd) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetShowCmd(out uint piShowCmd);
        // STDMETHOD(SetShowCmd)(int piShowCmd) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetShowCmd(uint piShowCmd);

        // STDMETHOD(GetIconLocation)(LPSTR pszIconPath, int cchIconPath, int *piIcon) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetIconLocation([Out(), MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        // STDMETHOD(SetIconLocation)(LPCSTR pszIconPath, int iIcon) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);

        // STDMETHOD(SetRelativePath)(LPCSTR pszPathRel, DWORD dwReserved) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);

        // STDMETHOD(Resolve)(HWND hwnd, DWORD fFlags) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Resolve(System.IntPtr hWnd, uint fFlags);

        // STDMETHOD(SetPath)(LPCSTR pszFile) PURE;
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
