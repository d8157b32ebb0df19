using System;
using System.Runtime.InteropServices;

/// <summary>Windows 10-compatible DPI context setup with Windows 7 fallback.</summary>
internal static class NativeDpi {
 [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
 /// <summary>
 /// Where this export is missing, the exception is swallowed and default awareness stays.
 /// </summary>
 internal static void Enable(){try{SetProcessDpiAwarenessContext(new IntPtr(-4));}catch(EntryPointNotFoundException){}}
}
