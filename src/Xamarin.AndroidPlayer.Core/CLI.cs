/*
 * Runs external programs and reports how they ended. Run builds redirected start info through
 * ProcessStartInfoAsInvoker, collects stdout and stderr asynchronously, kills the process after
 * the timeout, and returns exit code and trimmed text as a ProcessResult. A failure to start
 * becomes a ProcessResult too. RunElevated goes through ProcessStartInfoElevated with a privilege
 * verb and returns only the exit code. Both get their argument string from ConstructCommandLine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Xamarin.AndroidPlayer
{
	public static class CLI
	{
		/// <summary>
		/// Quotes each argument and backslash-escapes backslash and quote inside it, then drops the
		/// leading space: {"a b", "c*"} gives "a b" "c*", and an empty array gives an empty string.
		/// Backslashes are replaced first so the ones added later are not doubled.
		/// </summary>
		public static String ConstructCommandLine (string[] arguments)
		{
			string cmd = "";
			foreach (string arg in arguments) {

				// Escape certain characters that might be misinterpreted
				// when the command line is parsed.
				string escapedArg = arg
					.Replace ("\\", "\\\\")
					.Replace ("\"", "\\\"");
				cmd = cmd + " \"" + escapedArg + "\"";
			}
			return cmd.Trim ();
		}
		public static ProcessResult Run (string command, string[] arguments, int timeout = Int32.MaxValue)
		{
			return Run (command, arguments, null, timeout);
		}

		public static ProcessResult Run (string command, string[] arguments, IEnumerable<string> environmentVariables, int timeout = Int32.MaxValue)
		{
			ProcessResult processResult;
			try {
				string output = "";
				string error = "";
				using (var process = new Process () { StartInfo = ProcessStartInfoAsInvoker (command, arguments) }) {
					using var outputDone = new ManualResetEvent (false);
					using var errorDone = new ManualResetEvent (false);
					// Removes every inherited variable whose name is not in the list; null leaves
					// the environment as it is.
					if (environmentVariables != null) {
						var envs = process.StartInfo.EnvironmentVariables;
						envs.Keys
							.Cast<string> ()
							.Where (x => !environmentVariables.Contains (x))
							.ToList ()
							.ForEach (x => envs.Remove (x));
					}
					// Each line is prefixed with a newline. A null Data marks end of stream and
					// releases the matching wait.
					process.OutputDataReceived += (sender, e) => {
						output += Environment.NewLine + e.Data;
						if (e.Data == null) {
							outputDone.Set ();
						}
					};
					process.ErrorDataReceived += (sender, e) => {
						error += Environment.NewLine + e.Data;
						if (e.Data == null) {
							errorDone.Set ();
						}
					};

					process.Start ();

					// Reading starts before waiting so a full pipe cannot stall the child while
					// WaitForExit blocks.
					process.BeginErrorReadLine ();
					process.BeginOutputReadLine ();
					if (!process.WaitForExit (timeout)) {
						Logger.Log ("{0} timed out, killing", command);
						process.Kill ();
					}

					// A timed WaitForExit can return before the handlers finish, so both
					// end-of-stream signals are awaited before the strings are used.
					outputDone.WaitOne ();
					errorDone.WaitOne ();

					process.WaitForExit ();
					processResult = new ProcessResult { ExitCode = process.ExitCode, StandardError = error.Trim (), StandardOutput = output.Trim () };

					if (processResult.StandardError != "" || processResult.ExitCode != 0) {
						Logger.Log ("{0} result: {1}{2}", command, Environment.NewLine, processResult.ToString ());
					}
				}
			} catch (Exception ex) {
				Logger.Log ("Command \"{0} {1}\" Failed. {2}{3}", command, string.Join (" ", arguments), Environment.NewLine, ex.ToString ());
				// A nonzero HResult becomes the exit code, otherwise -1.
				processResult = new ProcessResult {
					ExitCode = ex.HResult != 0 ? ex.HResult : -1,
					StandardError = ex.ToString (),
					StandardOutput = string.Empty
				};
			}
			return processResult;
		}
		/// <summary>
		/// No streams are captured; the result is the exit code, or the exception's HResult (-1 if
		/// zero).
		/// </summary>
		public static Int32 RunElevated (string command, string[] arguments, int timeout = Int32.MaxValue)
		{
			int exitCode = -1;
			try {
				using (var process = Process.Start (ProcessStartInfoElevated (command, arguments))) {
					if (!process.WaitForExit (timeout)) {
						Logger.Log ("{0} timed out, killing", command);
						process.Kill ();
					}

					process.WaitForExit ();
					Logger.Log ("{0} returned {1}", command, process.ExitCode);
					exitCode = process.ExitCode;
				}
			} catch (Exception ex) {
				Logger.Log ("Command \"{0} {1}\" Failed. {2}{3}", command, string.Join (" ", arguments), Environment.NewLine, ex.ToString ());
				exitCode = ex.HResult != 0 ? ex.HResult : -1;
			}
			return exitCode;
		}
		public static ProcessStartInfo ProcessStartInfoElevated (string command, string[] arguments)
		{
			Logger.Log ("Executing elevated command: {0} {1}", command, ConstructCommandLine (arguments));
			// UseShellExecute keeps its default so the verb applies: sudo when the platform
			// reports Unix, runas otherwise.
			return new ProcessStartInfo (command, ConstructCommandLine (arguments)) {
				Verb = Environment.OSVersion.Platform == PlatformID.Unix ? "sudo" : "runas"
			};
		}
		public static ProcessStartInfo ProcessStartInfoAsInvoker (string command, params string[] arguments)
		{
			Logger.Log ("Executing command: {0} {1}", command, ConstructCommandLine (arguments));
			// Redirection and environment editing both require shell execution to be off.
			return new ProcessStartInfo (command, ConstructCommandLine (arguments)) {
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true
			};
		}
	}

	/// <summary>
	/// The implicit conversions let a result stand in for its exit code, and turn an int into a
	/// result with empty output.
	/// </summary>
	public class ProcessResult
	{
		public int ExitCode = 0;
		public override string ToString ()
		{
			var output = StandardOutput != "" ? "StandardOutput: " + StandardOutput + Environment.NewLine : "";
			var error = StandardError != "" ? "StandardError: " + StandardError + Environment.NewLine : "";
			return string.Format ("{0}{1}ExitCode: {2}", output, error, ExitCode);
		}
		public static implicit operator int (ProcessResult instance)
		{
			return instance.ExitCode;
		}
		public static implicit operator ProcessResult (int exitCode)
		{
			return new ProcessResult {
				ExitCode = exitCode,
			};
		}

		public string StandardOutput = "";
		public string StandardError = "";
	}
}
