using System.Runtime.InteropServices;
using Windows.UI;

namespace SPTModManager.Services;

/// <summary>The Win32 colour picker (ChooseColor), modal to the owner window.</summary>
public static class NativeColorDialog
{
    /// <summary>The dialog's sixteen custom colours, kept for the session.</summary>
    private static readonly int[] CustomColors = new int[16];

    public static bool TryChoose(nint owner, Color current, out Color chosen)
    {
        // Pinned so the native dialog can read and write the custom colours at a fixed address.
        // The pin is freed in finally.
        var handle = GCHandle.Alloc(CustomColors, GCHandleType.Pinned);
        try
        {
            var options = new ChooseColorOptions
            {
                lStructSize = Marshal.SizeOf<ChooseColorOptions>(),
                hwndOwner = owner,
                rgbResult = current.R | current.G << 8 | current.B << 16,
                lpCustColors = handle.AddrOfPinnedObject(),
                Flags = 0x1 | 0x2 // CC_RGBINIT | CC_FULLOPEN
            };
            bool ok = ChooseColor(ref options);
            int rgb = options.rgbResult;
            // A cancelled dialog returns the input colour unchanged. A chosen colour always has
            // alpha 255.
            chosen = ok ? Color.FromArgb(255, (byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16)) : current;
            return ok;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Field order and sizes must match the native CHOOSECOLOR layout, whose size goes in
    /// lStructSize.
    /// </summary>
    private struct ChooseColorOptions
    {
        public int lStructSize;
        public nint hwndOwner, hInstance;
        public int rgbResult;
        public nint lpCustColors;
        public int Flags;
        public nint lCustData, lpfnHook, lpTemplateName;
    }

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW")] private static extern bool ChooseColor(ref ChooseColorOptions options);
}
