/*
 * Thin user32 and DWM interop helpers for windows. The two public constants pair with
 * ReleaseCapture and SendMessage, the usual way to begin dragging a borderless window by its
 * caption.
 */
using System;
using System.Runtime.InteropServices;

namespace SpareDesktopAgent
{
    internal static class NativeWindowTools
    {
        public const int WmNcLButtonDown = 0xA1;
        public const int HtCaption = 0x02;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr handle, int message, int wParam, int lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, string lParam);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr handle, int attribute, ref int value, int size);

        public static void SetCueBanner(IntPtr handle, string text)
        {
            // A zero handle is skipped; null text is sent as an empty string.
            if (handle != IntPtr.Zero) SendMessage(handle, 0x1501, (IntPtr)1, text ?? "");
        }

        public static void TryEnableMica(IntPtr handle)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            // The DWM return codes are ignored and any exception is swallowed, so a system without
            // these attributes keeps its default frame.
            try
            {
                int cornerPreference = 2; DwmSetWindowAttribute(handle, 33, ref cornerPreference, 4);
                int value = 2; DwmSetWindowAttribute(handle, 38, ref value, 4);
            }
            catch { }
        }
    }
}
