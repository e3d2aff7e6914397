using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelsaRa.ShutUp10.WinApp.WinSys;

/// <summary>
/// Helper for desktop composition compatibility issues (WPF render mode fix)
/// </summary>
internal static class DesktopCompositionHelper
{
    // DWM composition check errors
    internal const int HRESULT_DWM_COMPOSITIONDISABLED = unchecked((int)0x80263001);

    #region DwmIsCompositionEnabled

    /// <summary>
    /// The native signature takes a 4-byte BOOL; the default bool marshalling maps it, and
    /// SetLastError is off because the result comes back as an HRESULT.
    /// </summary>
    [DllImport("dwmapi.dll", SetLastError = false)]
    private static extern int DwmIsCompositionEnabled(
        [Out] out bool enabled);

    #endregion

    /// <summary>
    /// Checks if the Windows DWM (Desktop Window Manager) composition is enabled
    /// Returns true if composition is enabled, false if disabled or on error
    /// </summary>
    internal static bool IsCompositionEnabled()
    {
        try
        {
            bool isCompositionEnabled;
            // Both conditions are needed: on a failed HRESULT the out value is not meaningful, so
            // any nonzero result counts as disabled.
            return DwmIsCompositionEnabled(out isCompositionEnabled) == 0 && isCompositionEnabled;
        }
        catch
        {
            // dwmapi may not be available
            return false;
        }
    }

    /// <summary>
    /// Enables software rendering for compatibility
    /// </summary>
    internal static void EnableSoftwareRendering()
    {
        // This setting is process-wide and affects every WPF window, including ones already open.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }

    /// <summary>
    /// Detects if software rendering is needed and enables it if necessary
    /// </summary>
    /// <returns>True if software rendering was enabled (composition was disabled)</returns>
    internal static bool EnsureRenderingCompatibility()
    {
        // A failed check or a missing dwmapi also lands here, so software rendering is the
        // fallback for any doubt.
        if (!IsCompositionEnabled())
        {
            EnableSoftwareRendering();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks whether the given HRESULT indicates that the native desktop composition is disabled.
    /// </summary>
    internal static bool IsDesktopCompositionException(int hResult)
    {
        // Only this one HRESULT counts; other DWM failures return false.
        return hResult == HRESULT_DWM_COMPOSITIONDISABLED;
    }
}
