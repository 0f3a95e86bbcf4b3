// Stand-in for Win32's user32 window functions: a window is stood in for by the id of its
// process, and the host puts a process in front with SetForegroundWindow.
using System;

namespace Win32
{
	public static class User32
	{
		private static IntPtr _foregroundWindow;

		public static IntPtr GetForegroundWindow() => _foregroundWindow;

		/// <summary>Returns 0 (no thread) for no window.</summary>
		public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId)
		{
			lpdwProcessId = (uint)hWnd;
			return lpdwProcessId == 0 ? 0u : 1u;
		}

		public static bool SetForegroundWindow(IntPtr hWnd)
		{
			_foregroundWindow = hWnd;
			return true;
		}
	}
}
