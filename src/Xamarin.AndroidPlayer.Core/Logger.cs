/*
 * Opens one log file per process run, named from the assembly name and a UTC start timestamp, and
 * appends timestamped lines to it under a lock. The static constructor builds the path, opens the
 * file, starts a background thread to prune earlier runs' logs, then writes a version line.
 * Failures to open or write are swallowed, so Log then writes nothing.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Xamarin.AndroidPlayer
{
	public static class Logger
	{
		// max size of single log file in bytes
		const int logSizeMax = 64 << 20;

		// max size of all log files in bytes (1GB)
		const int logLimit = 1 << 30;
		static string logPath = null;
		static Stream logStream = null;
		// size of the current log file in bytes
		static int logSize = 0;
		static StreamWriter logStreamWriter = null;
		static string timestamp = DateTime.UtcNow.ToString ("yyyyMMddHHmmss");
		static readonly object _lock = new object ();
		static string appName = System.Reflection.Assembly.GetExecutingAssembly ().GetName ().Name;

		/// <summary>
		/// Field initializers run before this body, so appName and timestamp are already set when
		/// the path is built.
		/// </summary>
		static Logger ()
		{
		  logPath = createLogPath ();
		  try {
				logStream = new FileStream (logPath, FileMode.Create);
				logStreamWriter = new StreamWriter (logStream) { AutoFlush = true };
			} catch {
			}
		  new Thread (() => clean (logPath)) { IsBackground = true }.Start ();
		  Log ("{0} version {1}", appName, Assembly.GetExecutingAssembly().GetName().Version);
		}
		// clean removes the older log files
		static void clean (string path)
		{
			try {
				var files = new DirectoryInfo (Path.GetDirectoryName (path)).EnumerateFiles ()
					.Where (x => Regex.IsMatch (x.Name, appName + ".*[0-9]{14}")).OrderBy (x => x.CreationTime);
				var sum = files.Sum (x => x.Length);
				// Files are walked oldest first; each is deleted when the newer files still total
				// at least logLimit, or when it is over seven days old. For example, 300, 400 and
				// 1100 MB leave 1500, 1100 and 0 MB after each subtraction, so the first two files
				// are deleted. ToList makes the predicate run once per file.
				files.Where (x => 
					((sum -= x.Length) >= logLimit || x.CreationTime < DateTime.Now.AddDays (-7)) && x.Name != logPath
				).ToList ().ForEach (x => x.Delete ());
			} catch {
			}
		}
		public static void Log(string message, params object[] args)
		{
			lock (_lock) {
				// With no args the message is not formatted, so literal braces in it are kept.
				if (args != null) {
					message = args.Length == 0 ? message : String.Format (message, args);
				}
				// Once the cap is reached, every later call returns here.
				if (logSize >= logSizeMax) {
					// ignore writing to the log
					return;
				}
				try {
					logStreamWriter.WriteLine (string.Format ("[{0}] {1}", DateTime.UtcNow.ToString ("yy-MM-dd HH:mm:ss.ff"), message));
					logStream.Flush ();
					logSize = (int) logStream.Position;
				} catch(Exception) {
					// logging should not throw any exceptions
				}
			}
		}
		/// <summary>
		/// Gets the log path.
		/// </summary>
		/// <value>The log path.</value>
		public static string LogPath { get { return logPath; } }
		/// <summary>
		/// Creates the log path: Library/Logs/XAP/&lt;appName&gt;timestamp.log
		/// </summary>
		/// <returns>The log path.</returns>
		static string createLogPath ()
		{
			var logDir = (Environment.OSVersion.Platform == PlatformID.Unix) 
				? Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal),
					"Library", "Logs", "XAP")
					: Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "XamarinAndroidPlayer");
			try { Directory.CreateDirectory (logDir); } catch {}
			var logFile = appName + timestamp + ".log";
			return Path.Combine (logDir, logFile);
		}
	}
}
