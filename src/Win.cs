/*
 * Declares the user32 and gdi32 calls that prepare a window for OpenGL, present frames and embed
 * the window in a host. GetDC supplies the device context. ChoosePixelFormat and then
 * SetPixelFormat must run on that context before a GL context can be created on it, and
 * SwapBuffers presents each frame.
 */
using System.Runtime.InteropServices;

namespace DinoSaver {

// ---- Win32 for OpenGL + screensaver hosting (DllImport; no COM) ----

internal static class Win {
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int L, T, R, B; }
    /// <summary>
    /// Mirrors the Win32 PIXELFORMATDESCRIPTOR field for field in sequential layout, so field order
    /// and widths must not change. nSize should hold the struct's byte size before it is passed to
    /// ChoosePixelFormat.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct PFD {
        public ushort nSize, nVersion; public uint dwFlags;
        public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift;
        public byte cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits;
        public byte cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
        public uint dwLayerMask, dwVisibleMask, dwDamageMask;
    }
    /// <summary>
    /// Each device context obtained here should be returned with ReleaseDC for the same window
    /// handle.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint GetDC(nint h);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint h, nint dc);
    [DllImport("user32.dll")] public static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] public static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] public static extern int SetWindowLong(nint h, int idx, int v);
    [DllImport("user32.dll")] public static extern int GetWindowLong(nint h, int idx);
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(nint v);
    [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(nint dc, ref PFD p);
    [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(nint dc, int f, ref PFD p);
    [DllImport("gdi32.dll")] public static extern bool SwapBuffers(nint dc);
}
}
