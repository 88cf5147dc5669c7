/*
 * STAND-IN for the Android SDK's adb client, which is not on this machine. It speaks the adb
 * server's socket protocol on 127.0.0.1:5037 for the commands AdbIO runs through it:
 * "start-server" (only checks that a server answers: none is started here), "version" (this
 * client's own), "connect <ip>", "disconnect <ip>", "install -r <apk>" (the APK streamed to the
 * device's package manager), "push <file> <folder>/" and "pull <file> <folder>" (the sync
 * protocol), each after "-s <ip:port>" or on any one device.
 * As the real client does, it prints the device's answer on standard output, and a refusal as
 * "error: <message>" on standard error with exit code 1.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

var a = args.ToList ();
string serial = null;
if (a.Count > 1 && a [0] == "-s") {
	serial = a [1];
	a.RemoveRange (0, 2);
}
try {
	switch (a.FirstOrDefault ()) {
	case "start-server":
		using (var s = Open ()) {
			Request (s, "host:version");
			ReadString (s);
		}
		break;
	case "version":
		Console.WriteLine ("Android Debug Bridge version 1.0.41 (stand-in)");
		Console.WriteLine ("Installed as " + Environment.ProcessPath);
		break;
	case "connect":
	case "disconnect":
		using (var s = Open ()) {
			Request (s, "host:" + a [0] + ":" + (a [1].Contains (':') ? a [1] : a [1] + ":5555"));
			Console.WriteLine (ReadString (s));
		}
		break;
	case "install":
		var apk = File.ReadAllBytes (a.Last ());
		using (var s = Transport ()) {
			Request (s, string.Format ("exec:cmd package 'install' {0}-S {1}", string.Concat (a.Skip (1).SkipLast (1).Select (x => x + " ")), apk.Length));
			s.Write (apk);
			Console.Write (new StreamReader (s).ReadToEnd ());
		}
		break;
	case "push":
		var data = File.ReadAllBytes (a [1]);
		var target = a [2].EndsWith ("/") ? a [2] + Path.GetFileName (a [1]) : a [2];
		using (var s = Transport ()) {
			Request (s, "sync:");
			Sync (s, "SEND", Encoding.UTF8.GetBytes (target + ",33188"));
			for (int i = 0; i < data.Length; i += 65536)
				Sync (s, "DATA", data [i..Math.Min (i + 65536, data.Length)]);
			Sync (s, "DONE", BitConverter.GetBytes ((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds ()), false);
			SyncReply (s, new byte [8]);
			Console.WriteLine ("{0}: 1 file pushed.", a [1]);
		}
		break;
	case "pull":
		var local = Directory.Exists (a [2]) ? Path.Combine (a [2], Path.GetFileName (a [1])) : a [2];
		using (var s = Transport ())
		using (var received = new MemoryStream ()) {
			Request (s, "sync:");
			Sync (s, "RECV", Encoding.UTF8.GetBytes (a [1]));
			var reply = new byte [8];
			while (SyncReply (s, reply) == "DATA") {
				var chunk = new byte [BitConverter.ToInt32 (reply, 4)];
				s.ReadExactly (chunk);
				received.Write (chunk);
			}
			File.WriteAllBytes (local, received.ToArray ());
			Sync (s, "QUIT", []);
			Console.WriteLine ("{0}: 1 file pulled.", a [1]);
		}
		break;
	default:
		throw new Exception ("unknown command " + a.FirstOrDefault ());
	}
} catch (Exception e) {
	Console.Error.WriteLine ("error: " + e.Message);
	return 1;
}
return 0;

static NetworkStream Open ()
{
	var sock = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
	sock.Connect (IPAddress.Loopback, 5037);
	return new NetworkStream (sock, true);
}

/// A connection switched to the device named by -s, or to the only one.
NetworkStream Transport ()
{
	var s = Open ();
	Request (s, serial == null ? "host:transport-any" : "host:transport:" + serial);
	return s;
}

/// Sends a request as 4 hex digits of length and the text; "FAIL" is followed by the message.
static void Request (Stream s, string request)
{
	s.Write (Encoding.ASCII.GetBytes (request.Length.ToString ("x4") + request));
	var status = new byte [4];
	s.ReadExactly (status);
	if (Encoding.ASCII.GetString (status) != "OKAY")
		throw new Exception (ReadString (s));
}

static string ReadString (Stream s)
{
	var length = new byte [4];
	s.ReadExactly (length);
	var text = new byte [Convert.ToInt32 (Encoding.ASCII.GetString (length), 16)];
	s.ReadExactly (text);
	return Encoding.UTF8.GetString (text);
}

/// Reads a sync reply's 4 letters and value into reply; a "FAIL" is followed by the message, which is thrown.
static string SyncReply (Stream s, byte[] reply)
{
	s.ReadExactly (reply);
	var id = Encoding.ASCII.GetString (reply, 0, 4);
	if (id == "FAIL") {
		var message = new byte [BitConverter.ToInt32 (reply, 4)];
		s.ReadExactly (message);
		throw new Exception (Encoding.UTF8.GetString (message));
	}
	return id;
}

/// A sync packet: 4 letters, then the body's length (little-endian) and the body, or the value alone.
static void Sync (Stream s, string id, byte[] body, bool withLength = true)
{
	s.Write (Encoding.ASCII.GetBytes (id));
	if (withLength)
		s.Write (BitConverter.GetBytes (body.Length));
	s.Write (body);
}
