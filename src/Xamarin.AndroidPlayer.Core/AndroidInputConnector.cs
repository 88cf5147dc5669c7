/*
 * Sends device input to a TCP endpoint as newline-terminated text commands. connect has to succeed
 * first: it waits up to TCP_CONNECT_TIMEOUT milliseconds, opens an auto-flushing writer and sends
 * a CONFIG line with the screen size. Each send method then formats one command and passes it to
 * sendCommand, which stops sending after a write failure until connect runs again.
 */
using System;
using System.Net.Sockets;

namespace Xamarin.AndroidPlayer{
	public class AndroidInputConnector
	{

		private int port = 22469;
		private const int TCP_CONNECT_TIMEOUT = 1000;

		private string addr;
		private System.IO.Stream s;
		private System.IO.StreamWriter sw;
		private TcpClient client;
		private bool connected;
		private System.Drawing.Size resolution;

		public AndroidInputConnector (System.Drawing.Size resolution) : this(resolution, null)
		{
		}

		public AndroidInputConnector (System.Drawing.Size resolution, string newAddr)
		{
			this.resolution = resolution;
			addr = newAddr;
		}

		public void setAddress (string newAddr)
		{
			Disconnect ();
			addr = newAddr;
		}

		public void Disconnect ()
		{
			if (client != null) {
				client.Close ();
				
			}
			connected = false;
			client = null;
		}

		public bool Connected
		{
			get
			{
				return connected;
			}
		}

		/// <summary>
		/// Returns false on timeout or on any exception. WaitOne only limits the wait;
		/// client.Connected decides success, and EndConnect then completes the pending connect.
		/// </summary>
		public bool connect()
		{
			connected = false;
			Logger.Log ("Opening connection to {0}:{1}", addr, port);
			try {

				client = new TcpClient ();
				var asyncResult = client.BeginConnect (addr, port, null, null);
				asyncResult.AsyncWaitHandle.WaitOne (TCP_CONNECT_TIMEOUT, true);

				if (!client.Connected) {
					client.Close ();
					return false;
				}
				client.EndConnect (asyncResult);

				s = client.GetStream ();
				sw = new System.IO.StreamWriter (s);
				sw.AutoFlush = true;
				// A 480x800 resolution sends CONFIG:480:800 as the first line.
				sendCommand (string.Format ("CONFIG:{0}:{1}", resolution.Width, resolution.Height));

			} catch (Exception ex) {
				Logger.Log ("Input connector failed: {0}", ex.ToString ());
				return false;
			}
			// A CONFIG line that could not be written leaves the connector unconnected.
			connected = sw != null;
			return connected;
		}

		/// <summary>
		/// Does nothing while no writer exists; a failed write drops the writer and clears
		/// Connected instead of throwing.
		/// </summary>
		public void sendCommand (string cmd)
		{
			if (sw != null) {
				try {
					sw.WriteLine (cmd);
				} catch (Exception) {
					sw = null;
					connected = false;
				}
			}
		}

		public void sendKeyEvent (int val, bool pressed)
		{
			// Key 29 pressed sends KBDPR:29:0; released, it sends KBDRL:29:1.
			sendCommand (string.Format (pressed ? "KBDPR:{0}:0" : "KBDRL:{0}:1", val));
		}

		/// <summary>
		/// Set by MSBPR and cleared by MSBRL, so MOUSE moves are only sent while a press is
		/// outstanding.
		/// </summary>
		bool mouseDown = false;

		public void sendMousePosition (int x, int y)
		{
			if (mouseDown)
				sendCommand (string.Format ("MOUSE:{0}:{1}", x, y));
		}

		public void sendMouseDown (int x, int y)
		{
			mouseDown = true;
			sendCommand (string.Format ("MSBPR:{0}:{1}", x, y));
		}

		public void sendMouseUp (int x, int y)
		{
			mouseDown = false;
			sendCommand (string.Format ("MSBRL:{0}:{1}", x, y));
		}

		/// <summary>
		/// Sends MULTI:2:2 followed by the first finger's x and y and the mirrored finger's x and
		/// y, without rounding.
		/// </summary>
		public void sendMultiTouch(double x, double y, double inverseX, double inverseY){
			sendCommand (string.Format (System.Globalization.CultureInfo.InvariantCulture, "MULTI:2:2:{0}:{1}:{2}:{3}", x,y, inverseX, inverseY));
		}	
	}
}
