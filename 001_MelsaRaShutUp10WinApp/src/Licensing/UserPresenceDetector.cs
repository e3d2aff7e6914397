/*
 * Treats the user as present when the last input reported by Win32 GetLastInputInfo is under five
 * minutes old.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.ShutUp10.WinApp.Licensing;

/// <summary>
/// Detects whether a user is actively interacting with the UI.
/// </summary>
internal static class UserPresenceDetector
{
	private const int IdleThresholdMinutes = 5;

	[StructLayout(LayoutKind.Sequential)]
	private struct LASTINPUTINFO
	{
		public uint cbSize;
		public uint dwTime;
	}

	[DllImport("user32.dll")]
	private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

	internal static bool IsUserPresent()
	{
		return GetIdleTimeSeconds() < (IdleThresholdMinutes * 60);
	}

	internal static double GetIdleTimeSeconds()
	{
		var lastInput = new LASTINPUTINFO();
		// GetLastInputInfo requires cbSize to hold the struct size before the call.
		lastInput.cbSize = (uint)Marshal.SizeOf(lastInput);
		// A failed call reports zero idle time, so the user counts as present.
		if (!GetLastInputInfo(ref lastInput))
			return 0;
		// dwTime is a 32-bit tick count, so TickCount64 is cut to uint and the subtraction wraps
		// correctly. For example, a difference of 300,000 ms gives 300 s, which is not under the
		// threshold.
		return ((uint)Environment.TickCount64 - lastInput.dwTime) / 1000d;
	}
}
