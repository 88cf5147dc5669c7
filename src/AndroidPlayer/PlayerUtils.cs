/*
 * Small WPF helpers of the player: device-independent units to screen pixels, and the mouse
 * position read from Windows rather than from WPF.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Xamarin.AndroidPlayer
{
	public static class DpiExtensions
	{
		/// <summary>
		/// WPF's device-independent units (1/96 inch) in pixels of the screen's DPI.
		/// </summary>
		public static double DpiFriendly (this double value)
		{
			using (var g = System.Drawing.Graphics.FromHwnd (System.IntPtr.Zero)) {
				return value * g.DpiX / 96.0;
			}
		}
	}

	public static class MouseUtilities
	{
		[StructLayout (LayoutKind.Sequential)]
		struct Win32Point
		{
			public int X;
			public int Y;
		}

		[DllImport ("user32.dll")]
		static extern bool GetCursorPos (ref Win32Point pt);

		/// <summary>
		/// The cursor relative to the visual; Mouse.GetPosition can be stale during touch and drag.
		/// </summary>
		public static Point CorrectGetPosition (Visual relativeTo)
		{
			var w32 = new Win32Point ();
			GetCursorPos (ref w32);
			return relativeTo.PointFromScreen (new Point (w32.X, w32.Y));
		}
	}
}
