/*
 * Wraps the Android Debug Bridge for a desktop tool in two ways: by running the bridge executable
 * as a process, and by talking the bridge server's text protocol over a loopback socket.
 * AdbCommand resolves the executable once through FindADB and caches it, then retries failed
 * device commands with a reconnect between attempts. ExecuteShellCommand opens a socket, selects
 * the device with a transport request, then sends a shell request and reads output until the
 * server closes the connection. Property access, package installs and error translation are built
 * on these two paths.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using IO = System.IO;

namespace Xamarin.AndroidPlayer {
	public static class AdbIO {
		const int defaultServerPort = 5037;
		const int defaultDevicePort = 5555;
		/// <summary>
		/// A shell command whose device is dropped, missing or offline runs at most this many
		/// times, shellRetryWait milliseconds apart.
		/// </summary>
		const int shellTries = 5;
		const int shellRetryWait = 500;
		/// <summary>
		/// Executable path, filled lazily by the first AdbCommand call and reused afterwards.
		/// </summary>
		private static string _adb = null;

		/// <summary>
		/// ISO-8859-1 maps every byte to exactly one char, so socket bytes and request lengths stay
		/// one-to-one.
		/// </summary>
		private static System.Text.Encoding defaultEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1");

		/// <summary>
		/// Passes a null device, so start-server runs once with no retry loop.
		/// </summary>
		static AdbIO() {
			// start the adb server, make sure to only do this at application start or cleanup may fail
			AdbCommand(null, new string[] { "start-server" });
		}

		#region Communicating with the ADB Server
		// https://android.googlesource.com/platform/system/core/+/master/adb/protocol.txt

		private static bool Request(Socket sock, string request, out string message, bool readOnSuccess = false) {
			message = "";

			try {
				// The length prefix is four uppercase hex digits, e.g. "host:version" (12 chars)
				// is sent as "000Chost:version".
				byte[] req = defaultEncoding.GetBytes(request.Length.ToString("X4") + request);
				if(sock.Send(req, SocketFlags.None) > 0) {
					return CheckResponse(sock, readOnSuccess, out message);
				}
			} catch { }
			return false;
		}
		private static bool CheckResponse(Socket sock, bool readOnSuccess, out string message) {
			message = "";
			var data = new byte[4];
			// Every reply begins with a four-byte status, "OKAY" or "FAIL".
			ReadExactly(sock, data);

			var str = Encoding.Default.GetString(data);
			// A FAIL always carries a message; an OKAY carries one only when the caller asks for
			// it with readOnSuccess.
			if(str == "FAIL" || (str == "OKAY" && readOnSuccess != false)) {
				try {
					data = new byte[4];
					// The message length is again four hex digits; if the read or parse throws,
					// the message stays empty.
					int len = ReadExactly(sock, data) ? Int32.Parse(Encoding.Default.GetString(data), System.Globalization.NumberStyles.HexNumber) : 0;
					if(len > 0) {
						data = new byte[len];
						ReadExactly(sock, data);
						message = Encoding.Default.GetString(data).Trim();
					}
				} catch { }
			}
			// Only OKAY counts as success, even when a FAIL message was read.
			return (str == "OKAY");
		}
		/// <summary>
		/// Returns true unless Receive throws; a closed connection (Receive returning 0) ends the
		/// loop early and leaves the rest of the buffer unfilled.
		/// </summary>
		private static bool ReadExactly(Socket sock, byte[] data) {
			int pos = 0, read = -1;

			try {
				for(; read != 0 && pos < data.Length; pos += read) {
					if((read = sock.Receive(data, pos, data.Length - pos, SocketFlags.None)) <= 0) break;
				}
				return true;
			} catch { }
			return false;
		}
		#endregion

		#region External Methods
		public static string FindADB() {
			// Candidates are checked in order: a running adb process, the path in XAP_ADB, the SDK
			// directory from the registry, then the bundled minimal_adb copy.
			string envPath = string.Empty, bundledPath = envPath, sdkPath = envPath, processPath = envPath, sdkDirectory = envPath;
			envPath = Environment.GetEnvironmentVariable("XAP_ADB") ?? envPath;
			var p = Process.GetProcessesByName("adb").FirstOrDefault();
			if(p != null) processPath = p.MainModule.FileName;
			bundledPath = IO.Path.Combine(IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "minimal_adb\\adb.exe");
			try {
				sdkDirectory = Convert.ToString(Microsoft.Win32.Registry.GetValue(
					@"HKEY_CURRENT_USER\Software\Novell\Mono for Android", "AndroidSdkDirectory", null));
				// Takes the first adb.exe found anywhere under the SDK directory; any registry or
				// search failure leaves this empty.
				sdkPath = string.IsNullOrEmpty(sdkDirectory) ? "" : IO.Directory.GetFiles(sdkDirectory, "adb.exe", IO.SearchOption.AllDirectories)[0];
			} catch { }

			if(IO.File.Exists(processPath)) return processPath;
			if(IO.File.Exists(envPath)) return envPath;
			if(IO.File.Exists(sdkPath)) return sdkPath;
			// The bundled path is the fallback and is returned without an existence check.
			return bundledPath;
		}

		/// <summary>
		/// Executes a command using ADB
		/// </summary>
		public static ProcessResult AdbCommand(string deviceIP, string[] arguments, int timeout = Int32.MaxValue) {
			uint maxTries = 5;
			int connectionWait = 500;

			ProcessResult result = new ProcessResult();
			_adb = _adb ?? FindADB();

			// Targets the device as "-s ip:5555" ahead of the caller's arguments.
			if(deviceIP != null) arguments = new string[] { "-s", String.Format("{0}:{1}", deviceIP, defaultDevicePort) }.Concat(arguments).ToArray();

			// With a device, a command that keeps failing runs 5 times, with 4 "connect" calls and
			// 500 ms waits in between; without one it runs once.
			for(uint i = 0; i < maxTries; ) {
				result = CLI.Run(_adb, arguments, timeout);
				if(result.ExitCode == 0 || deviceIP == null) break;
				if(++i == maxTries) break;

				CLI.Run(_adb, new string[] { "connect", deviceIP }, timeout);
				Thread.Sleep(connectionWait);
			}
			return result;
		}

		/// <summary>
		/// Executes an adb shell command from within a socket and returned the results
		/// </summary>
		public static ProcessResult ExecuteShellCommand(string address, params string[] args) {
			return ExecuteShellCommand(address, shellTries, args);
		}

		static ProcessResult ExecuteShellCommand(string address, int tries, string[] args) {
			var result = new ProcessResult() { ExitCode = -1 };

			try {
				using(var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
					// Connect to ADB instance
					sock.Connect(IPAddress.Loopback, defaultServerPort);
					sock.Blocking = true;

					// Connect ADB to device
					IPAddress.Parse(address);
					string req = String.Format("host:transport:{0}:{1}", address, defaultDevicePort), resp;

					if(Request(sock, req, out resp)) {
						// Execute the passed command
						req = String.Format("shell:{0}", String.Join(" ", args.Select(x => "\"" + Regex.Replace(x, @"([\\""$`])", @"\$1") + "\"")));
						if(Request(sock, req, out resp)) {
							int length = -1;
							string output = "";
							byte[] buffer = new byte[4096];

							// The server closes the socket when the shell exits, so a zero-length
							// Receive marks the end of output.
							while(length != 0) {
								length = sock.Receive(buffer);
								string data = defaultEncoding.GetString(buffer, 0, length);
								output += String.IsNullOrEmpty(data) ? "" : data;
							}

							result.StandardOutput = output.Trim();
							result.ExitCode = 0;
						}
					} else if(tries > 1 && Regex.IsMatch(resp, @"device '.*' not found")) {
						// If a package is updated while connected to the device it will be dropped. Reconnect when that happens.
						AdbCommand(address, new string[] { "connect", address });
						Thread.Sleep(shellRetryWait);
						result = ExecuteShellCommand(address, tries - 1, args);
					} else if(tries > 1 && Regex.IsMatch(resp, @"device offline")) {
						// Retry when the device is offline, as can occur during an update.
						Thread.Sleep(shellRetryWait);
						result = ExecuteShellCommand(address, tries - 1, args);
					}
					result.StandardError = resp;
				}
			} catch(SocketException) when(tries > 1) {
				// If the device is restarted it can drop the connection
				AdbCommand(address, new string[] { "connect", address });
				Thread.Sleep(shellRetryWait);
				result = ExecuteShellCommand(address, tries - 1, args);
			} catch(Exception e) {
				result.StandardError = e.Message;
			}
			return result;
		}

		/// <summary>
		/// Returns true when no error text was produced; error receives the text either way.
		/// </summary>
		public static bool ParseAdbError(ProcessResult result, ref string error) {
			string msg = string.Empty;

			// A zero exit code can still hide an install failure in standard output; the generic
			// INSTALL_FAILED check comes last so the specific codes win.
			if(result.ExitCode == 0) {
				if(result.StandardOutput.Contains("INSTALL_FAILED_ALREADY_EXISTS")) {
					msg = "Package already exists.";
				} else if(result.StandardOutput.Contains("INSTALL_FAILED_INSUFFICIENT_STORAGE")) {
					msg = "Insufficient storage on device.";
				} else if(result.StandardOutput.Contains("INSTALL_FAILED_OLDER_SDK")) {
					msg = "App requires a higher SDK level";
				} else if(result.StandardOutput.Contains("INSTALL_FAILED_CPU_ABI_INCOMPATIBLE")) {
					msg = "CPU Incompatible";
				} else if(result.StandardOutput.Contains("INSTALL_FAILED_VERSION_DOWNGRADE")) {
					msg = "Version downgrade not allowed";
				} else if(result.StandardOutput.Contains("INSTALL_FAILED")) {
					msg = "Unrecognised Error. Please check XAP log";
				}
			} else if(result.StandardError.Contains("EOCD not found")) {
				msg = "EOCD not found. Not a valid apk";
			} else {
				// A non-zero exit with empty standard error yields an empty message, so the call
				// reports success.
				msg = result.StandardError;
			}
			error = msg;
			return msg.Equals(string.Empty);
		}

		/// <summary>
		/// Sets the property.
		/// </summary>
		/// <param name="address">Address.</param>
		/// <param name="name">Name.</param>
		/// <param name="value">Value.</param>
		/// If verify is true then keep trying to set the property until it is actually set.
		/// If verify is false then let the set command be as quick as possible.  
		public static void SetProp(string address, string name, string value, bool verify=false) {
			ExecuteShellCommand(address, new[] { "setprop", name, value });
			if (verify) {
				// The verify loop re-sends setprop while getprop differs, bounded by 50000 ms
				// after the loop starts.
				var start_time = DateTime.Now.Ticks;
				while (GetProp(address, name) != value && (DateTime.Now.Ticks < start_time + 50000 * TimeSpan.TicksPerMillisecond)) {
					SetProp(address, name, value, false);
				};
			}
				
		}
		public static string GetProp(string address, string name) {
			var result = ExecuteShellCommand(address, new[] { "getprop", name });
			return result.StandardOutput;
		}

		public static ProcessResult InstallApk(string filePath, string address) {
			Logger.Log("Install APK: " + filePath);
			// The -r flag reinstalls over an existing package.
			return AdbCommand(address, new[] { "install", "-r", filePath });
		}

		public static void InstallZip(string filePath, string address) {
			Logger.Log("Install ZIP: " + filePath);

			// Each step runs in sequence and its result is ignored; the archive is pushed into
			// /sdcard/Download and the flash script is given that pushed file's name.
			ExecuteShellCommand(address, new[] { "am", "kill-all" });
			ExecuteShellCommand(address, new[] { "mkdir", "-p", "/sdcard/Download" });
			AdbCommand(address, new[] { "push", filePath, "/sdcard/Download/" });
			ExecuteShellCommand(address, new[] { "/system/bin/flash-archive.sh", String.Format("/sdcard/Download/{0}", IO.Path.GetFileName(filePath)) });
		}
		#endregion
	}
}
