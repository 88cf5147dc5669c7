/*
 * STAND-IN for the native OpenGL renderer that draws the device's screen into a subwindow of the
 * player's overlay. A renderer is not rebuilt here: this class takes the calls the player makes,
 * logs them and keeps only whether a subwindow exists, so the player runs without the native
 * library. The screen stays the overlay's plain rectangle. As the native renderer does once it is
 * up, it sets OPENGL_AVAILABLE to 1 for this process, which GLInit waits for.
 */
using System;
using System.Text;

namespace Xamarin.AndroidPlayer
{
	static class GL
	{
		static bool subwindow;

		/// <summary>
		/// Returns 1 (success), as the native library does once it has opened its log.
		/// </summary>
		public static int initLibrary (string logPath)
		{
			Logger.Log ("GL stand-in: library initialised, log {0}", logPath);
			return 1;
		}

		public static int initOpenGLRenderer (int width, int height, StringBuilder model, int modelSize)
		{
			model.Clear ().Append ("GL stand-in");
			Environment.SetEnvironmentVariable ("OPENGL_AVAILABLE", "1");
			Logger.Log ("GL stand-in: renderer {0}x{1}", width, height);
			return 1;
		}

		public static int createOpenGLSubwindow (IntPtr window, int x, int y, int width, int height, float zRot)
		{
			subwindow = true;
			Logger.Log ("GL stand-in: subwindow at {0},{1} size {2}x{3} rotated {4}", x, y, width, height, zRot);
			return 1;
		}

		public static void destroyOpenGLSubwindow ()
		{
			subwindow = false;
		}

		public static void repaintOpenGLDisplay ()
		{
			if (subwindow)
				Logger.Log ("GL stand-in: repaint");
		}
	}
}
