/*
 * Tests AdbIO's shell, install and pull calls against a listener the test opens on loopback port
 * 5037, checking both the requests the client writes and how it reads each reply. FakeAdbServer
 * takes one connection and reads one request for each queued reply, so awaiting its task gives the
 * requests in the order they came. AndroidInputConnector is checked by reading its text lines from
 * port 22469. The last two tests load AndroidPlayer.dll from the build output and call WinUtils
 * through reflection. The ports are fixed, which is why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Xamarin.AndroidPlayer.Tests
{
	/// <summary>AdbIO and AndroidInputConnector against sockets the test opens on this machine, and the player's key maps and version check.</summary>
	public class DeviceSocketTests
	{
		/// <summary>One adb server connection: answers each request with the next reply.</summary>
		static Task<List<string>> FakeAdbServer (params string[] replies)
		{
			// The listener starts before the task is returned, so the port is already taken and
			// listening when the test makes its AdbIO call.
			var listener = new TcpListener (IPAddress.Loopback, 5037);
			listener.Start ();
			return Task.Run (() => {
				var requests = new List<string> ();
				using (var client = listener.AcceptTcpClient ())
				using (var s = client.GetStream ()) {
					// One request is read for each reply, so the reply list sets how many requests
					// this connection serves.
					foreach (var reply in replies) {
						var len = new byte [4];
						// For a normal request these four bytes are the body length in ASCII hex.
						// For a sync packet they are the packet's four letters.
						s.ReadExactly (len);
						// After "sync:" come sync packets: 4 letters, the body's length (little-endian) and the body.
						var sync = requests.Contains ("sync:");
						var syncLength = new byte [4];
						if (sync)
							s.ReadExactly (syncLength);
						var req = new byte [sync ? BitConverter.ToInt32 (syncLength) : int.Parse (Encoding.ASCII.GetString (len), System.Globalization.NumberStyles.HexNumber)];
						s.ReadExactly (req);
						// Sync packets are recorded as "ID body", which gives entries such as
						// "RECV /path" and "QUIT " with an empty body.
						requests.Add ((sync ? Encoding.ASCII.GetString (len) + " " : "") + Encoding.ASCII.GetString (req));
						// A streamed install: accepted, then the APK's bytes, then the package manager's answer.
						var size = Regex.Match (requests [^1], "-S (\\d+)$");
						if (size.Success) {
							s.Write (Encoding.ASCII.GetBytes ("OKAY"));
							var apk = new byte [int.Parse (size.Groups [1].Value)];
							s.ReadExactly (apk);
							requests.Add (Encoding.ASCII.GetString (apk));
						}
						var r = Encoding.ASCII.GetBytes (reply);
						s.Write (r, 0, r.Length);
					}
				}
				// Stopping the listener frees port 5037 for the next test's server.
				listener.Stop ();
				return requests;
			});
		}

		[Fact]
		public async Task ShellCommandGoesThroughTheAdbServer ()
		{
			// The first reply accepts the transport request. The second accepts the shell request
			// and carries the output, whose trailing newline is gone from StandardOutput.
			var server = FakeAdbServer ("OKAY", "OKAY1.5\n");
			var result = AdbIO.ExecuteShellCommand ("127.0.0.1", "getprop", "a \"b\"");
			Assert.Equal (0, result.ExitCode);
			Assert.Equal ("1.5", result.StandardOutput);
			// The device is addressed at the given IP with port 5555, and each shell argument is
			// quoted, with its inner quotes escaped.
			Assert.Equal (new[] { "host:transport:127.0.0.1:5555", "shell:\"getprop\" \"a \\\"b\\\"\"" }, await server);

			// A refused request gives the server's message and no exit code 0.
			server = FakeAdbServer ("FAIL0011permission denied");
			result = AdbIO.ExecuteShellCommand ("127.0.0.1", "ls");
			await server;
			Assert.Equal (-1, result.ExitCode);
			Assert.Equal ("permission denied", result.StandardError);
		}

		[Fact]
		public async Task OfflineDeviceIsTriedAFewTimesThenReported ()
		{
			// Every connection's request is refused as an updating device's is.
			var listener = new TcpListener (IPAddress.Loopback, 5037);
			listener.Start ();
			int connections = 0;
			// The loop accepts connections until listener.Stop makes AcceptTcpClient throw, and
			// the exception filter then ends the task. "000e" is 14, the length of "device
			// offline".
			var server = Task.Run (() => {
				try {
					while (true)
						using (var client = listener.AcceptTcpClient ())
						using (var s = client.GetStream ()) {
							connections++;
							var len = new byte [4];
							s.ReadExactly (len);
							s.ReadExactly (new byte [int.Parse (Encoding.ASCII.GetString (len), System.Globalization.NumberStyles.HexNumber)]);
							s.Write (Encoding.ASCII.GetBytes ("FAIL000edevice offline"));
						}
				} catch (Exception e) when (e is SocketException || e is InvalidOperationException) {
				}
			});
			var result = AdbIO.ExecuteShellCommand ("127.0.0.1", "getprop");
			listener.Stop ();
			await server;
			Assert.Equal (-1, result.ExitCode);
			Assert.Equal ("device offline", result.StandardError);
			// AdbIO reconnects after each refusal, so more than one connection is made before it
			// gives up and returns the message.
			Assert.InRange (connections, 2, 10);
		}

		[Fact]
		public async Task ApkIsStreamedToThePackageManager ()
		{
			var apk = Path.Combine (TestEnvironment.Root, "app.apk");
			File.WriteAllText (apk, "PK apk bytes");
			var server = FakeAdbServer ("OKAY", "Success\n");
			string error = null;
			// ParseAdbError returns true for the "Success" answer. The request carries -S 12
			// because "PK apk bytes" is 12 bytes long.
			Assert.True (AdbIO.ParseAdbError (AdbIO.InstallApk (apk, "127.0.0.1"), ref error));
			Assert.Equal (new[] { "host:transport:127.0.0.1:5555", "exec:cmd package 'install' -r -S 12", "PK apk bytes" }, await server);

			// The package manager's refusal is what the player shows.
			server = FakeAdbServer ("OKAY", "Failure [INSTALL_FAILED_OLDER_SDK]\n");
			Assert.False (AdbIO.ParseAdbError (AdbIO.InstallApk (apk, "127.0.0.1"), ref error));
			await server;
			Assert.Equal ("App requires a higher SDK level", error);
		}

		[Fact]
		public async Task ScreenshotIsPulledWithTheSyncProtocol ()
		{
			var folder = Directory.CreateDirectory (Path.Combine (TestEnvironment.Root, "shots")).FullName;
			// The replies are the transport OKAY and the sync: OKAY, then DATA of length 3
			// ("PNG"), DATA of length 1 ("!") and DONE. The empty reply answers QUIT with nothing.
			var server = FakeAdbServer ("OKAY", "OKAY", "DATA\u0003\0\0\0PNGDATA\u0001\0\0\0!DONE\0\0\0\0", "");
			// As XAPContextController.TakeScreenshot pulls the capture into the chosen folder.
			Assert.Equal (0, AdbIO.AdbCommand ("127.0.0.1", new[] { "pull", "/data/Dev Screenshot 1.png", folder }).ExitCode);
			// The pulled file is written into the folder under the remote file's name, and its
			// content is the DATA bodies joined together.
			Assert.Equal (new[] { "host:transport:127.0.0.1:5555", "sync:", "RECV /data/Dev Screenshot 1.png", "QUIT " }, await server);
			Assert.Equal ("PNG!", File.ReadAllText (Path.Combine (folder, "Dev Screenshot 1.png")));
		}

		[Fact]
		public void InputConnectorSendsTheTextProtocol ()
		{
			var listener = new TcpListener (IPAddress.Loopback, 22469);
			listener.Start ();
			try {
				var connector = new AndroidInputConnector (new System.Drawing.Size (768, 1280), "127.0.0.1");
				// connect can succeed before AcceptTcpClient runs, because the started listener
				// queues the incoming connection.
				Assert.True (connector.connect ());
				using (var client = listener.AcceptTcpClient ())
				using (var reader = new StreamReader (client.GetStream ())) {
					connector.sendKeyEvent (29, true);
					connector.sendKeyEvent (29, false);
					// A move is sent only while the button is down.
					connector.sendMousePosition (1, 1);
					connector.sendMouseDown (10, 20);
					connector.sendMousePosition (11, 21);
					connector.sendMouseUp (12, 22);
					// The CONFIG line carries the size given to the constructor. The move to (1,1)
					// sent before the button went down produces no line.
					foreach (var line in new[] { "CONFIG:768:1280", "KBDPR:29:0", "KBDRL:29:1", "MSBPR:10:20", "MOUSE:11:21", "MSBRL:12:22" })
						Assert.Equal (line, reader.ReadLine ());
				}
				connector.Disconnect ();
			} finally {
				listener.Stop ();
			}
		}

		/// <summary>The player is built beside the other programs, in bin/&lt;configuration&gt;/ at the root.</summary>
		static readonly Assembly Player = Assembly.LoadFrom (Path.Combine (AppContext.BaseDirectory, "../../../../../bin", new DirectoryInfo (AppContext.BaseDirectory).Parent.Name, "AndroidPlayer.dll"));

		[Fact]
		public void KeyMapsLoadFromThePlayersResources ()
		{
			// LoadKeyMapFromResource is static, so it is invoked with a null target, passing the
			// player assembly and a resource name.
			var load = Player.GetType ("Xamarin.AndroidPlayer.WinUtils").GetMethod ("LoadKeyMapFromResource");
			var maps = new[] { "keymap", "keymapGB", "keymapCtrl" }
				.Select (x => (Dictionary<string, int>)load.Invoke (null, new object[] { Player, "WPFPlayer.data." + x + ".xml" })).ToList ();
			Assert.Equal (30, maps [0] ["A"]);
			Assert.Equal (41, maps [1] ["OemQuotes"]);
			Assert.Equal (97, maps [2] ["RightCtrl"]);
		}

		[Fact]
		public void VersionCheckAsksOnlyForANewerPlayer ()
		{
			var check = Player.GetType ("Xamarin.AndroidPlayer.WinUtils").GetMethod ("VersionCheck");
			var manifest = new XAPSystemIO.ManifestJSON { Windows64Player = new XAPSystemIO.DevicePlayerJSON { Version = new Version (0, 1) } };
			// Version 0.1 is not newer than the running player, so the check returns without
			// asking.
			check.Invoke (null, new object[] { manifest });
			// A newer player is offered; the question is a WPF dialog, which does not load here.
			manifest.Windows64Player.Version = new Version (999, 0);
			// Because the call goes through reflection, the dialog's load failure arrives wrapped
			// in a TargetInvocationException.
			var asked = Assert.Throws<TargetInvocationException> (() => check.Invoke (null, new object[] { manifest }));
			Assert.Contains ("PresentationFramework", asked.InnerException.Message);
		}
	}
}
