/*
 * Declares the user32 and gdi32 entry points and structures needed to give a window an OpenGL
 * pixel format, present frames, reparent a window and set DPI awareness.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MardiGrasSaver
{
    static class Win
    {
        /// <summary>
        /// These are flag bits for PFD.dwFlags, combined with bitwise or.
        /// </summary>
        public const uint PFD_DOUBLEBUFFER = 0x01, PFD_DRAW_TO_WINDOW = 0x04, PFD_SUPPORT_OPENGL = 0x20;
        public const int GWL_STYLE = -16;
        /// <summary>
        /// Each DC taken from GetDC should be handed back with ReleaseDC on the same window.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        /// <summary>
        /// These calls read and write the style as a 32-bit int, used with GWL_STYLE.
        /// </summary>
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int idx, int v);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int idx);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        /// <summary>
        /// ChoosePixelFormat returns the closest matching format index, or 0 on failure. That
        /// index, with the same PFD, is then passed to SetPixelFormat.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(IntPtr dc, ref PFD p);
        [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(IntPtr dc, int f, ref PFD p);
        [DllImport("gdi32.dll")] public static extern bool SwapBuffers(IntPtr dc);

        /// <summary>
        /// Sequential layout keeps the field order of the native pixel format descriptor. Its size
        /// is 2+2+4 + 20 bytes + 3*4 = 40, which nSize must hold.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PFD {
            public ushort nSize, nVersion; public uint dwFlags;
            public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift,
                cBlueBits, cBlueShift, cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits,
                cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits, cDepthBits, cStencilBits,
                cAuxBuffers, iLayerType, bReserved;
            public uint dwLayerMask, dwVisibleMask, dwDamageMask;
        }
        /// <summary>
        /// The four ints follow the native RECT order, so width is R - L.
        /// </summary>
        public struct RECT { public int L, T, R, B; }
    }
}
