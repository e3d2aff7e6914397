/*
 * Declares the Win32 calls and constants that open the current process token, enable a named
 * privilege in it, and then call ExitWindowsEx. The order used is GetCurrentProcess,
 * OpenProcessToken with TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY, LookupPrivilegeValue for
 * SE_SHUTDOWN_NAME, AdjustTokenPrivileges, and finally ExitWindowsEx.
 */
namespace MelsaRa.ShutUp10.WinApp.WinSys
{
	#region Using Directives

	using System;
	using System.Runtime.InteropServices;

	#endregion

	/// <summary>
	/// P/Invoke Methods used to obtain shutdown privileges
	/// </summary>
	internal class NativeMethods
	{
		internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
		internal const int TOKEN_QUERY = 0x00000008;
		internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
		internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
		/// <summary>
		/// The EWX flags are combined with bitwise OR; for example, EWX_REBOOT with EWX_FORCE gives
		/// 0x6.
		/// </summary>
		internal const int EWX_LOGOFF = 0x00000000;
		internal const int EWX_SHUTDOWN = 0x00000001;
		internal const int EWX_REBOOT = 0x00000002;
		internal const int EWX_FORCE = 0x00000004;
		internal const int EWX_POWEROFF = 0x00000008;
		internal const int EWX_FORCEIFHUNG = 0x00000010;
		#pragma warning disable SYSLIB1054 // Cannot use source generation because these native calls rely on passing structs by value
		[DllImport("kernel32.dll", ExactSpelling = true)]
		internal static extern IntPtr GetCurrentProcess();
		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
		/// <summary>
		/// With Pack 1, the int, long and int fields take 16 bytes, matching a token-privileges
		/// block that holds one privilege. Count is set to 1, and Attr is set to
		/// SE_PRIVILEGE_ENABLED to enable it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct TokPriv1Luid
		{
			public int Count;

			public long Luid;

			public int Attr;
		}

		/// <summary>
		/// A true result does not prove the privilege was assigned; because SetLastError is set,
		/// Marshal.GetLastWin32Error still reports ERROR_NOT_ALL_ASSIGNED in that case.
		/// </summary>
		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
		#pragma warning restore SYSLIB1054

		[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool ExitWindowsEx(int flg, int rea);
	}

}
