/*
 * Asks the window's native handle for blur-behind by packing an AccentPolicy into unmanaged memory
 * and pointing a WindowCompositionAttributeData at it. Both structs are laid out sequentially, so
 * their fields reach native memory in the declared order. The memory is needed only for the
 * duration of EnableBlur.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SampLauncher.Helpers
{
    /// <summary>
    /// Blurs what lies behind a window through user32's SetWindowCompositionAttribute. It needs
    /// the native handle, so callers run it on Loaded.
    /// </summary>
    public static class WindowBlurHelper
    {
        private const int WcaAccentPolicy = 19;
        private const int AccentEnableBlurBehind = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        public static void EnableBlur(Window window)
        {
            // The accent flags, gradient colour and animation id stay 0; only the accent state is
            // set.
            var accent = new AccentPolicy { AccentState = AccentEnableBlurBehind };
            // This is the unmanaged size: four ints give 16 bytes, which is also passed as
            // SizeOfData.
            int size = Marshal.SizeOf(accent);
            IntPtr accentPtr = Marshal.AllocHGlobal(size);
            try
            {
                // The false argument is correct here because the freshly allocated block holds no
                // earlier structure to release.
                Marshal.StructureToPtr(accent, accentPtr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WcaAccentPolicy,
                    Data = accentPtr,
                    SizeOfData = size
                };
                SetWindowCompositionAttribute(new WindowInteropHelper(window).Handle, ref data);
            }
            finally
            {
                // This runs whether or not the native call throws, so the block is never leaked.
                // The call's return value is not checked.
                Marshal.FreeHGlobal(accentPtr);
            }
        }
    }
}
