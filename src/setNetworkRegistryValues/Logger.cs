/*
 * Writes timestamped lines to one log file per run, created in the static constructor and named
 * from the assembly name plus the UTC start time. A background thread prunes older logs at
 * startup. All writes share one lock and stop once the counted size reaches the cap.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Xamarin.AndroidPlayer
{
	public static class Logger
	{
		static int logSize = 0;
		/// <summary>
		/// Once logSize reaches this many characters (64 MiB), Log silently drops every later
		/// message.
		/// </summary>
		const int logSizeMax = 67108864;
		const int logLimit = 1073741824;
		static string logPath;
		static Stream logStream;
		static StreamWriter logStreamWriter;
		static string timestamp = DateTime.UtcNow.ToString ("yyyyMMddHHmmss");
		static readonly object _lock = new object ();
		static string appName = Assembly.GetExecutingAssembly ().GetName ().Name;
		static Logger ()
		{
			logPath = createLogPath ();
			try {
				logStream = new FileStream (logPath, FileMode.Create);
				logStreamWriter = new StreamWriter (logStream) { AutoFlush = true };
			} catch { }
			// Pruning runs on a background thread, so startup isn't delayed and the process can
			// exit before pruning finishes.
			new Thread (delegate () { clean (logPath); }) { IsBackground = true }.Start ();
			Log ("{0} version {1}", appName, Assembly.GetExecutingAssembly ().GetName ().Version);
		}

		static void clean (string path)
		{
			try {
				var files = new DirectoryInfo (Path.GetDirectoryName (path)).EnumerateFiles ().Where (x => Regex.IsMatch (x.Name, appName + ".*[0-9]{14}")).OrderBy (x => x.CreationTime);
				long sum = files.Sum (x => x.Length);
				// Files are visited oldest first, and each file subtracts its own length before
				// the test. A file is deleted while the files newer than it still total at least
				// logLimit, or when it is older than seven days. Example: with 1.5 GiB in total
				// and a 0.4 GiB oldest file, sum becomes 1.1 GiB, so that file goes.
				files.Where (x => ((sum -= x.Length) >= logLimit || x.CreationTime < DateTime.Now.AddDays (-7)) && x.Name != logPath).ToList ().ForEach (x => x.Delete ());
			} catch { }
		}

		public static void Log(string message, params object[] args)
		{
			lock (_lock)
			{
				if (args != null)
				{
					// With no args, formatting is skipped, so literal braces in a message aren't
					// read as placeholders.
					message = args.Length==0? message:String.Format(message, args);
				}
				if (logSize >= logSizeMax)
					return;
				try
				{
					logStreamWriter.WriteLine (string.Format ("[{0}] {1}", DateTime.UtcNow.ToString ("yy-MM-dd HH:mm:ss.ff"), message));
					logStream.Flush();
				logSize += message.Length;
					
				}
				catch (Exception) { }
			}
			}

		static string createLogPath()
		{
			string dir = Environment.OSVersion.Platform == PlatformID.Unix ?
				Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Logs", "XAP") :
				Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "XamarinAndroidPlayer");
			try { Directory.CreateDirectory (dir); } catch { }
			string fileName = appName + timestamp + ".log";
			return Path.Combine (dir, fileName);
		}

		public static string LogPath { get { return logPath; } }
	}
}
