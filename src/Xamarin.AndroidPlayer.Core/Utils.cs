/*
 * Static helpers for platform and culture queries, a check for zip entries under system/, in-place
 * rotation of a saved capture to undo the device rotation, and a check whether a file's length is
 * still changing.
 */
using System;
using System.IO;
using System.Drawing;

using ICSharpCode.SharpZipLib.Zip;
using System.Globalization;
using System.Threading;

namespace Xamarin.AndroidPlayer
{
	public class Utils
	{	
		public static bool IsLinux() {
			PlatformID p = System.Environment.OSVersion.Platform;
			return p == PlatformID.Unix;
		}
		
		public static bool IsOSX() {
			PlatformID p = System.Environment.OSVersion.Platform;
			return p == PlatformID.MacOSX || OperatingSystem.IsMacOS();
		}

		public static string GetCulture()
		{
			CultureInfo ci = CultureInfo.CurrentCulture;

			return ci.Name;
		}

		public static bool IsFlashableZip(string fileName)
		{
			// True as soon as any entry name starts with system/ in any letter case; an archive
			// without such entries, or with no entries, gives false.
			using ZipFile zf = new ZipFile (fileName);
			foreach (ZipEntry ze in zf) {
				if (ze.Name.StartsWith("system/", StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Uses the UI culture, not CurrentCulture as GetCulture does.
		/// </summary>
		public static int GetKeyboardLayout()
		{
			CultureInfo ci = CultureInfo.CurrentUICulture;
			return ci.KeyboardLayoutId;
		}

		/// <summary>
		/// Rotates opposite to the device rotation, so a capture taken at zRot 90 is turned 270
		/// degrees clockwise and written back to the same file. Angle 0 or a missing file leaves
		/// the file untouched, other angles are saved unrotated, and errors are logged, not thrown.
		/// </summary>
		public static void RotateImage(String imagePath, float zRot)
		{
			try {
				if (zRot != 0.0 && File.Exists(imagePath)) {
					Logger.Log("Rotating {0} by {1}", imagePath, zRot);

					// Read through memory, so the file is not locked and can be saved over.
					using (Bitmap capture = new Bitmap (new MemoryStream (File.ReadAllBytes (imagePath))))
					{
						switch ((int)zRot) {
							case 90:
								capture.RotateFlip (RotateFlipType.Rotate270FlipNone);
								break;
							case 180:
								capture.RotateFlip (RotateFlipType.Rotate180FlipNone);
								break;
							case 270:
								capture.RotateFlip (RotateFlipType.Rotate90FlipNone);
								break;
						}
						capture.Save(imagePath);
					}
				}
			} catch (Exception ex) {
				Logger.Log ("Failed to rotate image {0}{1}", Environment.NewLine, ex.ToString());
			}
		}
		
		//Check whether another process is still writing to the file
		public static bool fileBeingWrittenTo(string filePath)
		{
			// Blocks the caller for 100 ms and returns true only if the length differs after the
			// pause; an unchanged length counts as not being written.
			FileInfo FileA = new FileInfo(filePath);
			long sizeA = FileA.Length;
			Thread.Sleep(100);
			FileInfo FileB = new FileInfo(filePath);
			Boolean beingWritten=false;
			if (sizeA == FileB.Length) 
			{ 
				beingWritten = false;
			} 
			else
			{ 
				beingWritten = true;
			}
			return (beingWritten);
		}
	}
}
