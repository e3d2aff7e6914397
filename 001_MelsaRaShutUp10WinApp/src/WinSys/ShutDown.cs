/*
 * Shuts down or restarts Windows by enabling the shutdown privilege on this process's token, then
 * calling ExitWindowsEx with the chosen flag.
 */
using System;


namespace MelsaRa.ShutUp10.WinApp.WinSys
{
	public class ShutDown
	{
		public static void Reboot()
		{
			ShutDown.DoExitWin(NativeMethods.EWX_REBOOT);
		}

		public static void Shutdown()
		{
			ShutDown.DoExitWin(NativeMethods.EWX_SHUTDOWN);
		}

		private static void DoExitWin(int flg)
		{
            IntPtr hProcess = NativeMethods.GetCurrentProcess();

            NativeMethods.TokPriv1Luid tp;                                      
            IntPtr htok = IntPtr.Zero;
            NativeMethods.OpenProcessToken(hProcess, NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, ref htok);
            // Sets a single privilege entry; LookupPrivilegeValue fills in its LUID.
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = NativeMethods.SE_PRIVILEGE_ENABLED;
            NativeMethods.LookupPrivilegeValue(null, NativeMethods.SE_SHUTDOWN_NAME, ref tp.Luid);
            // ExitWindowsEx needs the shutdown privilege enabled in the token, so this step must
            // come first.
            NativeMethods.AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            NativeMethods.ExitWindowsEx(flg, 0);
		}
	}
}
