using System;
using System.Runtime.InteropServices;

namespace WinApiInterface
{
	public static class WinApiIntfc
	{
		[DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		[DllImport("user32.dll")]
		static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

		/// <summary>
		/// Makes child a child window of newParent; returns its previous parent, IntPtr.Zero when that fails (result then holds the error).
		/// </summary>
		public static IntPtr SetPrnt(IntPtr child, IntPtr newParent, ref int result)
		{
			IntPtr oldParent = SetParent(child, newParent);
			result = Marshal.GetLastWin32Error();
			return oldParent;
		}

		public static void MoveWdw(IntPtr hWnd, int width, int height)
		{
			MoveWindow(hWnd, 0, 0, width, height, true);
		}
	}

	public static class WindowPlacement
	{
		[StructLayout(LayoutKind.Sequential)]
		struct WINDOWPLACEMENT
		{
			public int length, flags, showCmd, minX, minY, maxX, maxY, left, top, right, bottom;
		}

		[DllImport("user32.dll")]
		static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);

		[DllImport("user32.dll")]
		static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);

		/// <summary>
		/// The window's placement as "flags,showCmd,minX,minY,maxX,maxY,left,top,right,bottom".
		/// </summary>
		public static string GetPlacement(IntPtr hWnd)
		{
			WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
			wp.length = Marshal.SizeOf(wp);
			if (!GetWindowPlacement(hWnd, ref wp))
				return "";
			return string.Join(",", wp.flags, wp.showCmd, wp.minX, wp.minY, wp.maxX, wp.maxY, wp.left, wp.top, wp.right, wp.bottom);
		}

		/// <summary>
		/// Applies a string made by GetPlacement; false for an empty or unreadable one.
		/// </summary>
		public static bool SetPlacement(IntPtr hWnd, string placement)
		{
			int[] v = new int[10];
			string[] parts = (placement ?? "").Split(',');
			if (parts.Length != v.Length)
				return false;
			for (int i = 0; i < v.Length; i++)
				if (!int.TryParse(parts[i], out v[i]))
					return false;

			WINDOWPLACEMENT wp = new WINDOWPLACEMENT { flags = v[0], showCmd = v[1], minX = v[2], minY = v[3], maxX = v[4], maxY = v[5], left = v[6], top = v[7], right = v[8], bottom = v[9] };
			wp.length = Marshal.SizeOf(wp);
			return SetWindowPlacement(hWnd, ref wp);
		}
	}
}
