using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Xamarin.AndroidPlayer.Tests
{
	/// <summary>
	/// Points the program's folders, the VirtualBox and adb stand-ins and the manifest URL at this run's own
	/// temporary folder and HTTP listener, before any of the program's classes start.
	/// </summary>
	public static class TestEnvironment
	{
		public static string Root;
		public static HttpServer Server;

		[ModuleInitializer]
		internal static void Init ()
		{
			Root = Path.Combine (Path.GetTempPath (), "xap-tests-" + Guid.NewGuid ().ToString ("N"));
			// The folder must exist, or the application-data folder comes back empty.
			Directory.CreateDirectory (Path.Combine (Root, "config"));
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", Path.Combine (Root, "config"));
			Environment.SetEnvironmentVariable ("VBOX_USER_HOME", Path.Combine (Root, "vbox"));
			Environment.SetEnvironmentVariable ("VBOX_INSTALL_PATH", AppContext.BaseDirectory);
			Environment.SetEnvironmentVariable ("XAP_ADB", Path.Combine (AppContext.BaseDirectory, "adb"));
			// AdbIO's start-server runs now, while no test's adb server listens to take its request.
			RuntimeHelpers.RunClassConstructor (typeof (AdbIO).TypeHandle);
			Server = new HttpServer ();
			Environment.SetEnvironmentVariable ("XAP_MANIFEST_URL", Server.Url + "ManifestV1.json");
			Server.Files ["ManifestV1.json"] = System.Text.Encoding.ASCII.GetBytes (ManifestJson);
		}

		public const string ClassName = "Nexus 4";

		public static string ManifestJson => JsonConvert.SerializeObject (new {
			BaseUrl = Server.Url,
			Images = new[] { new { Name = "Nexus 4 (KitKat)", Class = ClassName, AndroidVersion = "4.4.2", ImageVersion = 2, API = 19, Zipname = "n4.zip", MD5 = "0123456789abcdef0123456789abcdef" } },
			DeviceClasses = new[] { new { Name = ClassName, HorizontalPixels = 768, VerticalPixels = 1280, DPI = 320, MemoryMB = 1024, CPUs = 1, InternalStorageMB = 64 } },
			Windows64Player = new { Version = "0.6.5", Url = "u", Filename = "f", MD5 = "m" },
		});

		/// <summary>A device image zip as the manifest serves it: info.json and the two disks.</summary>
		public static byte[] ImageZip (int imageVersion = 1)
		{
			var ms = new MemoryStream ();
			using (var zip = new ZipOutputStream (ms) { IsStreamOwner = false }) {
				var files = new Dictionary<string, byte[]> {
					["info.json"] = System.Text.Encoding.UTF8.GetBytes (JsonConvert.SerializeObject (new { Name = "Nexus 4 (KitKat)", Class = ClassName, AndroidVersion = "4.4.2", ImageVersion = imageVersion, API = 19, Zipname = "n4.zip", MD5 = "0123456789abcdef0123456789abcdef" })),
					["images/system.vdi"] = new byte[40000],
					["images/data.vdi"] = new byte[30000],
				};
				new Random (1).NextBytes (files ["images/system.vdi"]);
				foreach (var f in files) {
					zip.PutNextEntry (new ZipEntry (f.Key));
					zip.Write (f.Value, 0, f.Value.Length);
				}
			}
			return ms.ToArray ();
		}

		public static string WriteZip (byte[] zip)
		{
			Directory.CreateDirectory (Root);
			var path = Path.Combine (Root, Guid.NewGuid ().ToString ("N") + ".zip");
			File.WriteAllBytes (path, zip);
			return path;
		}
	}

	/// <summary>Serves byte arrays by name on 127.0.0.1, honouring "Range: bytes=N-".</summary>
	public class HttpServer
	{
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]> ();
		public readonly string Url;
		/// <summary>While set, a GET body is sent in small pieces with a pause between them.</summary>
		public bool Slow;
		/// <summary>While set, a Range header is ignored and the whole body is sent with 200.</summary>
		public bool IgnoreRange;
		readonly HttpListener listener = new HttpListener ();

		public HttpServer ()
		{
			var probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			var port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();
			Url = string.Format ("http://127.0.0.1:{0}/", port);
			listener.Prefixes.Add (Url);
			listener.Start ();
			new Thread (Serve) { IsBackground = true }.Start ();
		}

		void Serve ()
		{
			while (true) {
				var ctx = listener.GetContext ();
				ThreadPool.QueueUserWorkItem (_ => Answer (ctx));
			}
		}

		void Answer (HttpListenerContext ctx)
		{
			try {
				var name = ctx.Request.Url.AbsolutePath.Substring (1).Replace ("device-packages/", "");
				byte[] body;
				lock (Files)
					Files.TryGetValue (name, out body);
				if (body == null) {
					ctx.Response.StatusCode = 404;
					ctx.Response.Close ();
					return;
				}
				long from = 0;
				var range = ctx.Request.Headers ["Range"];
				if (range != null && !IgnoreRange) {
					from = long.Parse (range.Substring ("bytes=".Length).TrimEnd ('-'));
					ctx.Response.StatusCode = 206;
				}
				ctx.Response.ContentLength64 = body.Length - from;
				for (long i = from; i < body.Length; i += 4096) {
					ctx.Response.OutputStream.Write (body, (int) i, (int) Math.Min (4096, body.Length - i));
					if (Slow)
						Thread.Sleep (20);
				}
				ctx.Response.Close ();
			} catch (Exception) {
				ctx.Response.Abort ();
			}
		}
	}
}

namespace Xamarin.AndroidPlayer
{
	/// <summary>The one WinUtils member HostOnlyNetworkMaker calls; the player's shows dialogs, which don't run here.</summary>
	static class WinUtils
	{
		public static void CheckVBox () => VBoxIO.FindVBoxManageCommand ();
	}
}
