/*
 * Keeps this window laid over a placement element of its owner window and hosts a native OpenGL
 * subwindow inside its rectangle, rebuilding that subwindow whenever size, position or rotation
 * changes. Owner and target events feed OnSizeChanged and OnLocationChanged, which move the native
 * window in screen pixels; OnSizeChanged then goes through UpdateRotation to RecreateGL. GLInit
 * must run first, because it captures the window handle that RecreateGL passes to the GL layer.
 * Mouse events and WM_POINTER messages are mapped by correctCoords to device coordinates and sent
 * on the context's input connector, with Alt-drag turned into a two-finger gesture. Keys and drops
 * are handed to the owner MainWindow.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Xamarin.AndroidPlayer {
	/// <summary>
	/// Interaction logic for XAPGLOverlay.xaml
	/// </summary>
	public partial class XAPGLOverlay : Window {
		/// <summary>
		/// The owner element whose screen rectangle this window follows; the window is laid over
		/// it, not placed inside it.
		/// </summary>
		FrameworkElement PlacementTarget;
		XAPContext Context;
		XAPContextController XAPController;

		public XAPGLOverlay (FrameworkElement placementTarget, XAPContext context, XAPContextController controller) {
			InitializeComponent ();
			PlacementTarget = placementTarget;
			Context = context;
			XAPController = controller;

			var owner = Window.GetWindow (placementTarget);
			this.RenderSize = placementTarget.RenderSize;
			owner.SizeChanged += (object sender, SizeChangedEventArgs e) => OnSizeChanged ();
			owner.LocationChanged += (sender, e) => OnLocationChanged ();
			PlacementTarget.SizeChanged += (object sender, SizeChangedEventArgs e) => OnSizeChanged ();

			// Owner is assigned only once the owner is visible, because WPF rejects an Owner
			// window that has not been shown yet; until then Show waits for the first visibility
			// change to true.
			if (owner.IsVisible) {
				this.Owner = owner;
				this.Show ();
			} else {
				owner.IsVisibleChanged += (sender, e) => {
					if (owner.IsVisible) {
						this.Owner = owner;
						this.Show ();
					}
				};
			}

			// Pivot for Alt-drag gestures, starting at the middle of the device screen, e.g. a
			// 480x800 device gives (240, 400).
			centerPosition = new System.Windows.Vector (XAPController.DeviceSize.Width / 2, XAPController.DeviceSize.Height / 2);
			currentRot = Context.zRot;
		}
		/// <summary>
		/// Native handle of this window, filled in by GLInit; before that it is IntPtr.Zero and
		/// RecreateGL would pass that to the GL layer.
		/// </summary>
		private IntPtr windowHandle;
		/// <summary>
		/// Rotation last applied to the layout, in the same degrees as Context.zRot; UpdateRotation
		/// compares against it to skip repeated work.
		/// </summary>
		public float currentRot;
		Vector centerPosition;

		#region Window Event Handlers

		void OnLoadOverlay (object sender, EventArgs e) {
			SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
		}

		/// <summary>
		/// Drop and key events go to the owner, which must be a MainWindow; the cast fails for any
		/// other owner type.
		/// </summary>
		void OnDrop (object sender, DragEventArgs e) {
			((MainWindow)Owner).OnDrop (sender, e);
		}

		void KeyPressEvent (object sender, KeyEventArgs e) {
			((MainWindow)Owner).KeyPressEvent (sender, e);
		}

		void KeyReleaseEvent (object sender, KeyEventArgs e) {
			((MainWindow)Owner).KeyReleaseEvent (sender, e);
		}

		/// <summary>
		/// Because the GL teardown happens before base.OnClosing, it also happens when a Closing
		/// handler cancels the close; the spinner is shown in its place.
		/// </summary>
		protected override void OnClosing (System.ComponentModel.CancelEventArgs e) {
			Spinner.Visibility = Visibility.Visible;
			GL.destroyOpenGLSubwindow ();
			base.OnClosing (e);

			if (!e.Cancel) { // delay owner close to a later event (owner being the primary window)
				this.Dispatcher.BeginInvoke (new Action (() => {
					Owner.Close ();
				}));
			}
		}
		#endregion

		#region Window Resize + Rotate + Re-Screen hooks
		/// <summary>
		/// Converts the target's top-left from owner-relative DIUs to device pixels with the
		/// owner's TransformToDevice, then to screen coordinates with ClientToScreen, because
		/// MoveWindow works in physical screen pixels. At 150% scaling a target at (10, 20) becomes
		/// (15, 30) before ClientToScreen. The size is not remeasured, only converted with
		/// DpiFriendly, and the GL subwindow is left as it is.
		/// </summary>
		void OnLocationChanged () {
			if (Owner == null)
				return;

			Point pt = PlacementTarget.TranslatePoint (new Point (), Owner);

			var windowHwndSource = (HwndSource)PresentationSource.FromVisual (Owner);
			var compositionTarget = windowHwndSource.CompositionTarget;
			pt = compositionTarget.TransformToDevice.Transform (pt);

			POINT p = new POINT (pt);
			ClientToScreen (windowHwndSource.Handle, ref p);

			MoveWindow (
				((HwndSource)PresentationSource.FromVisual (this)).Handle,
				p.X,
				p.Y,
				(int) this.Width.DpiFriendly (),
				(int) this.Height.DpiFriendly (), true);
		}

		/// <summary>
		/// Same conversion as OnLocationChanged, applied to both the corner and the size, so at
		/// 150% a 400x300 target gives a 600x450 pixel window. Returns early while there is no
		/// Owner, or when position and size already match; otherwise the GL subwindow is destroyed
		/// before MoveWindow and UpdateRotation(true) rebuilds it at the new size.
		/// </summary>
		void OnSizeChanged () {
			if (Owner == null)
				return;

			Point p = PlacementTarget.TranslatePoint (new Point (), Owner);
			Point q = new Point (PlacementTarget.ActualWidth, PlacementTarget.ActualHeight);

			var windowHwndSource = (HwndSource)PresentationSource.FromVisual (Owner);
			var compositionTarget = windowHwndSource.CompositionTarget;
			p = compositionTarget.TransformToDevice.Transform (p);
			q = compositionTarget.TransformToDevice.Transform (q);

			POINT pt = new POINT (p);
			ClientToScreen (windowHwndSource.Handle, ref pt);

			POINT delta = new POINT (q);

			if (this.Left == pt.X && this.Top == pt.Y && this.Width == delta.X && this.Height == delta.Y)
				return;

			if (Context.opengl_enabled) {
				GL.destroyOpenGLSubwindow ();
			}

			MoveWindow (
				((HwndSource)PresentationSource.FromVisual (this)).Handle,
				pt.X,
				pt.Y,
				delta.X,
				delta.Y, true);
			
			UpdateRotation (true);
		}

		/// <summary>
		/// Unless forced, does nothing when Context.zRot equals currentRot. The rectangle takes the
		/// device size, with width and height swapped when Context.Rotated() is true (480x800
		/// becomes 800x480), and the Viewbox scales it to fit; the gesture pivot is reset to the
		/// device centre.
		/// </summary>
		public void UpdateRotation (bool force) {
			if (!force && currentRot == Context.zRot)
				return;

			currentRot = Context.zRot;

			if (!Context.Rotated ()) {
				rectangle.Width = XAPController.DeviceSize.Width;
				rectangle.Height = XAPController.DeviceSize.Height;


			} else {
				rectangle.Width = XAPController.DeviceSize.Height;
				rectangle.Height = XAPController.DeviceSize.Width;

			}
			centerPosition.X = XAPController.DeviceSize.Width / 2;
			centerPosition.Y = (XAPController.DeviceSize.Height / 2);
			// Forces measure and arrange now, so RecreateGL reads the new ActualWidth,
			// ActualHeight and screen position rather than the previous ones.
			this.UpdateLayout ();

			if (Context.opengl_enabled) {
				GL.destroyOpenGLSubwindow ();
				RecreateGL (currentRot);
			}

		}

		/// <summary>
		/// Returns 0 without creating anything when OpenGL is off or the rectangle has no
		/// presentation source yet, which PointToScreen needs; otherwise returns what
		/// GL.createOpenGLSubwindow returns.
		/// </summary>
		public int RecreateGL (float zRot) {
			if (!Context.opengl_enabled || PresentationSource.FromVisual (rectangle) == null)
				return 0;

			// Size is the difference of the rectangle's two corners in screen coordinates, so it
			// is in physical pixels and includes Viewbox scaling: corners (100, 50) and (580, 850)
			// give 480x800.
			Point size = rectangle.PointToScreen (new System.Windows.Point (rectangle.ActualWidth, rectangle.ActualHeight));
			Point mainStart = rectangle.PointToScreen (new System.Windows.Point (0, 0));
			size.X -= mainStart.X;
			size.Y -= mainStart.Y;
			// The offset inside this window is in DIUs and is converted with DpiFriendly to match
			// the pixel size.
			Point here = rectangle.TranslatePoint (new Point (), this);

			return GL.createOpenGLSubwindow (windowHandle, (int)here.X.DpiFriendly (), (int)here.Y.DpiFriendly (), (int) size.X, (int) size.Y, zRot);
		}

		/// <summary>
		/// State and display-setting changes do not rebuild the GL subwindow; they only ask it to
		/// repaint.
		/// </summary>
		private void Window_StateChanged (object sender, EventArgs e) {
			GL.repaintOpenGLDisplay ();
		}

		private void SystemEvents_DisplaySettingsChanged (object sender, EventArgs e) {
			GL.repaintOpenGLDisplay ();
		}

		#endregion

		#region GL control
		/// <summary>
		/// Dispatcher.Invoke runs the body synchronously on the UI thread, so HideScreen and
		/// ShowScreen can be called from any thread. Hiding blacks out the rectangle and destroys
		/// the GL subwindow; ShowScreen hides the spinner and recreates the subwindow through
		/// UpdateRotation(true).
		/// </summary>
		public void HideScreen () {
			this.Dispatcher.Invoke (new Action (() => {
				Spinner.Visibility = Visibility.Visible;
				rectangle.Fill = new SolidColorBrush (Colors.Black);
				GL.destroyOpenGLSubwindow ();
			}));
		}

		public void ShowScreen () {
			this.Dispatcher.Invoke (new Action (() => {
				Spinner.Visibility = Visibility.Hidden;
				UpdateRotation (true);
				rectangle.Fill = grid.Background;
			}));
		}

		/// <summary>
		/// Must run once this window has an HWND, since the handle read here is used by every later
		/// RecreateGL. A failure in the controller's GL setup is shown to the user and closes the
		/// window, and nothing more is set up.
		/// </summary>
		public void GLInit () {
			windowHandle = new System.Windows.Interop.WindowInteropHelper (this).Handle;

			Logger.Log ("Starting OpenGL");

			try {
				XAPController.GLInit ();
			} catch (Exception ex) {
				WinUtils.InformUser ("OpenGL Error", ex.Message, ApplicationInfo.ApplicationName, true);
				this.Close ();
				return;
			}

			// The device gets its rotation in quarter turns: zRot 270 is sent as 3. This first rotation is
			// the initial check: it starts the boot poll, which marks the device booted.
			XAPController.Rotate ((int)Context.zRot / 90, null, true);

			// If the rectangle is not attached yet, ShowScreen, and with it the first RecreateGL,
			// waits for its Loaded event, since RecreateGL returns 0 before that.
			if (PresentationSource.FromVisual (rectangle) == null) {
				rectangle.Loaded += (obj, args) => {
					ShowScreen ();
				};
			} else {
				ShowScreen ();
			}
		}
		#endregion

		#region Mouse Handlers
		/// <summary>
		/// The rectangle-relative position is turned into device orientation by correctCoords, and
		/// the int casts truncate fractions.
		/// </summary>
		private void Rectangle_MouseDown (object sender, MouseButtonEventArgs e) {
			Point p = correctCoords (MouseUtilities.CorrectGetPosition (rectangle));
			// A drag's first step is measured from here, not from where the last one ended.
			lastPosition = (Vector)p;
			Context.InputConnector.sendMouseDown ((int)p.X, (int)p.Y);
		}

		/// <summary>
		/// Last corrected pointer point, shared by the mouse-move and WM_POINTERUPDATE paths; it
		/// starts at (0, 0) and is the point released on mouse leave.
		/// </summary>
		Vector lastPosition;

		/// <summary>
		/// Only moves with the left button held produce output, and the step since lastPosition is
		/// taken before lastPosition is overwritten.
		/// </summary>
		private void Rectangle_MouseMove (object sender, System.Windows.Input.MouseEventArgs e) {
			if (Mouse.LeftButton != MouseButtonState.Pressed)
				return;

			Point p = correctCoords (MouseUtilities.CorrectGetPosition (rectangle));
			Vector step = (Vector)p - lastPosition;
			lastPosition = (Vector)p;

			// Alt makes a two-finger touch whose second finger is mirrored through centerPosition:
			// centre (240, 400) and pointer (300, 500) give (180, 300). With Shift also held the
			// centre moves by the same step, so the mirrored finger moves by 2·step − step = step
			// and both fingers travel together.
			if (WinUtils.ModKeyPressed (ModifierKeys.Alt)) {
				if (WinUtils.ModKeyPressed (ModifierKeys.Shift)) {
					centerPosition += step;
				}

				Vector inverseTouch = 2 * centerPosition - lastPosition;
				Context.InputConnector.sendMultiTouch (lastPosition.X, lastPosition.Y, inverseTouch.X, inverseTouch.Y);


			} else {
				// The connector drops plain position updates unless a press is outstanding.
				Context.InputConnector.sendMousePosition ((int)lastPosition.X, (int)lastPosition.Y);
			}


		}

		private void Rectangle_MouseUp (object sender, MouseButtonEventArgs e) {
			Point p = correctCoords (MouseUtilities.CorrectGetPosition (rectangle));
			Context.InputConnector.sendMouseUp ((int)p.X, (int)p.Y);
		}

		/// <summary>
		/// Releases at the last known point so the device is not left with a press held down after
		/// the pointer leaves.
		/// </summary>
		private void Rectangle_MouseLeave (object sender, MouseEventArgs e) {
			Context.InputConnector.sendMouseUp ((int)lastPosition.X, (int)lastPosition.Y);
		}
		#endregion

		#region misc
		/// <summary>
		/// Maps a rectangle point to device coordinates for the current rotation: 0 passes it
		/// through, 270 gives (y, ActualWidth − x), and any other angle gives (ActualHeight − y,
		/// x). With zRot 90 and ActualHeight 480, (100, 50) becomes (430, 100).
		/// </summary>
		Point correctCoords (Point pos) {
			double flipped = (Context.zRot == 270) ? rectangle.ActualWidth - pos.X : rectangle.ActualHeight - pos.Y;
			return new Point (
			(Context.zRot == 0) ? pos.X : (Context.zRot == 270) ? pos.Y : flipped,
			(Context.zRot == 0) ? pos.Y : (Context.zRot == 270) ? flipped : pos.X
			);
		}

		/// <summary>
		/// The hook is added once the HWND exists, so WM_POINTER messages reach WndProc.
		/// </summary>
		protected override void OnSourceInitialized (EventArgs e) {
			base.OnSourceInitialized (e);

			var source = PresentationSource.FromVisual (this) as HwndSource;
			source.AddHook (WndProc);
		}

		/// <summary>
		/// Sign-extended low and high words of lParam, used only in the log lines of WndProc.
		/// </summary>
		int getXLParam (IntPtr lParam) {
			return (short)lParam.ToInt64 ();
		}

		int getYLParam (IntPtr lParam) {
			return (short)(lParam.ToInt64 () >> 16);
		}

		/// <summary>
		/// Handles touch and pen input: the pointer id from wParam selects a GetPointerInfo lookup,
		/// and its pixel location goes from screen to rectangle coordinates, then through
		/// correctCoords. Down, up and update set handled so the message is not passed on to WPF;
		/// capture-changed only triggers the lookup and stays unhandled, as do all other messages.
		/// </summary>
		IntPtr WndProc (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
			handled = false;

			switch (msg) {
				//
				// WM_POINTER* messages
				//
				case WM_POINTERUPDATE:
				case WM_POINTERDOWN:
				case WM_POINTERUP:
				case WM_POINTERCAPTURECHANGED:
					int ptrID = GET_POINTER_ID (wParam);
					POINTER_INFO pi = new POINTER_INFO ();
					// A failed lookup throws a Win32Exception when a last error is set; if none is
					// set, processing goes on with the zero-initialised POINTER_INFO.
					if (!GetPointerInfo (ptrID, ref pi)) {
						CheckLastError ();
					}

					switch (msg) {
						//
						// Down
						//
						case WM_POINTERDOWN:
							var cPoint = correctCoords (rectangle.PointFromScreen (pi.PtPixelLocation.ToPoint ()));

							Logger.Log ("WM_POINTERDOWN " + getXLParam (lParam) + " " + getYLParam (lParam) + " " + cPoint);
							Context.InputConnector.sendMouseDown ((int)cPoint.X, (int)cPoint.Y);
							handled = true;
							break;

						//
						// Release
						//
						case WM_POINTERUP:
							var uPoint = correctCoords (rectangle.PointFromScreen (pi.PtPixelLocation.ToPoint ()));

							Logger.Log ("WM_POINTERUP " + getXLParam (lParam) + " " + getYLParam (lParam) + " " + uPoint);
							Context.InputConnector.sendMouseUp ((int)uPoint.X, (int)uPoint.Y);
							handled = true;
							break;

						//
						// Movement
						//
						case WM_POINTERUPDATE:
							// Same gesture logic as Rectangle_MouseMove but without the
							// left-button check, so every pointer update is forwarded.
							var point = correctCoords (rectangle.PointFromScreen (pi.PtPixelLocation.ToPoint ()));
							Vector step = (Vector)point - lastPosition;
							lastPosition = (Vector)point;

							if (WinUtils.ModKeyPressed (ModifierKeys.Alt)) {
								if (WinUtils.ModKeyPressed (ModifierKeys.Shift)) {
									centerPosition += step;
								}

								Vector inverseTouch = 2 * centerPosition - lastPosition;
								Context.InputConnector.sendMultiTouch (lastPosition.X, lastPosition.Y, inverseTouch.X, inverseTouch.Y);


							} else {
								Context.InputConnector.sendMousePosition ((int)lastPosition.X, (int)lastPosition.Y);
							}


							Logger.Log ("WM_POINTERUPDATE " + getXLParam (lParam) + " " + getYLParam (lParam) + " " + point);
							handled = true;
							break;
					}
					break;
			}
			return IntPtr.Zero;
		}

		#endregion

		#region native
		/// <summary>
		/// Integer point in Win32 layout; the Point constructor and CopyFrom truncate toward zero,
		/// so (10.9, -2.7) becomes (10, -2).
		/// </summary>
		internal struct POINT {
			public int X;
			public int Y;

			public POINT (int x, int y) {
				X = x;
				Y = y;
			}

			public POINT (Point pt) {
				X = (int)pt.X;
				Y = (int)pt.Y;
			}

			public Point ToPoint () {
				return new Point (X, Y);
			}

			public void AssignTo (ref Point destination) {
				destination.X = X;
				destination.Y = Y;
			}

			public void CopyFrom (Point source) {
				X = (int)source.X;
				Y = (int)source.Y;
			}

			public void CopyFrom (POINT source) {
				X = source.X;
				Y = source.Y;
			}
		}

		[StructLayout (LayoutKind.Sequential)]
		internal struct CURSORINFO {
			public int Size;
			public CURSOR_STATE Flags;
			public IntPtr Cursor;
			[MarshalAs (System.Runtime.InteropServices.UnmanagedType.Struct)]
			public POINT ScreenPos;
		}

		internal enum CURSOR_STATE {
			HIDDEN = 0,
			SHOWING = 1,
			SUPPRESSED = 2
		};

		internal enum POINTER_CHANGE {
			NONE = 0,
			FIRSTBUTTON_DOWN = 1,
			FIRSTBUTTON_UP = 2,
			SECONDBUTTON_DOWN = 3,
			SECONDBUTTON_UP = 4,
			THIRDBUTTON_DOWN = 5,
			THIRDBUTTON_UP = 6,
			FOURTHBUTTON_DOWN = 7,
			FOURTHBUTTON_UP = 8,
			FIFTHBUTTON_DOWN = 9,
			FIFTHBUTTON_UP = 10
		};

		[Flags]
		internal enum POINTER_FLAGS {
			NONE = 0x00000000,
			NEW = 0x00000001,
			INRANGE = 0x00000002,
			INCONTACT = 0x00000004,
			FIRSTBUTTON = 0x00000010,
			SECONDBUTTON = 0x00000020,
			THIRDBUTTON = 0x00000040,
			FOURTHBUTTON = 0x00000080,
			FIFTHBUTTON = 0x00000100,
			PRIMARY = 0x00002000,
			CONFIDENCE = 0x00004000,
			CANCELED = 0x00008000,
			DOWN = 0x00010000,
			UPDATE = 0x00020000,
			UP = 0x00040000,
			WHEEL = 0x00080000,
			HWHEEL = 0x00100000,
			CAPTURECHANGED = 0x00200000
		};

		/// <summary>
		/// Field order and sizes have to match the Win32 POINTER_INFO, because GetPointerInfo fills
		/// this struct by reference.
		/// </summary>
		internal struct POINTER_INFO {
			public POINTER_INPUT_TYPE pointerType;
			public int PointerID;
			public int FrameID;
			public POINTER_FLAGS PointerFlags;
			public IntPtr SourceDevice;
			public IntPtr WindowTarget;
			[MarshalAs (System.Runtime.InteropServices.UnmanagedType.Struct)]
			public POINT PtPixelLocation;
			[MarshalAs (System.Runtime.InteropServices.UnmanagedType.Struct)]
			public POINT PtPixelLocationRaw;
			[MarshalAs (System.Runtime.InteropServices.UnmanagedType.Struct)]
			public POINT PtHimetricLocation;
			[MarshalAs (System.Runtime.InteropServices.UnmanagedType.Struct)]
			public POINT PtHimetricLocationRaw;
			public uint Time;
			public uint HistoryCount;
			public uint InputData;
			public VIRTUAL_KEY_STATES KeyStates;
			public long PerformanceCount;
			public int ButtonChangeType;
		}

		internal enum POINTER_INPUT_TYPE {
			POINTER = 0x00000001,
			TOUCH = 0x00000002,
			PEN = 0x00000003,
			MOUSE = 0x00000004
		};

		[Flags]
		internal enum POINTER_MESSAGE_FLAG {
			NEW = 0x00000001,
			INRANGE = 0x00000002,
			INCONTACT = 0x00000004,
			FIRSTBUTTON = 0x00000010,
			SECONDBUTTON = 0x00000020,
			THIRDBUTTON = 0x00000040,
			FOURTHBUTTON = 0x00000080,
			FIFTHBUTTON = 0x00000100,
			PRIMARY = 0x00002000,
			CONFIDENCE = 0x00004000,
			CANCELED = 0x00008000
		};

		[Flags]
		internal enum VIRTUAL_KEY_STATES {
			NONE = 0x0000,
			LBUTTON = 0x0001,
			RBUTTON = 0x0002,
			SHIFT = 0x0004,
			CTRL = 0x0008,
			MBUTTON = 0x0010,
			XBUTTON1 = 0x0020,
			XBUTTON2 = 0x0040
		};

		internal const Int32 WM_PARENTNOTIFY = 0x210;
		internal const Int32 WM_TOUCH = 0x0240;
		internal const Int32 WM_NCPOINTERUPDATE = 0x241;
		internal const Int32 WM_NCPOINTERDOWN = 0x242;
		internal const Int32 WM_NCPOINTERUP = 0x243;
		internal const Int32 WM_POINTERUPDATE = 0x245;
		internal const Int32 WM_POINTERDOWN = 0x246;
		internal const Int32 WM_POINTERUP = 0x247;
		internal const Int32 WM_POINTERENTER = 0x249;
		internal const Int32 WM_POINTERLEAVE = 0x24A;
		internal const Int32 WM_POINTERACTIVATE = 0x24B;
		internal const Int32 WM_POINTERCAPTURECHANGED = 0x24C;
		internal const Int32 WM_POINTERWHEEL = 0x24E;
		internal const Int32 WM_POINTERHWHEEL = 0x24F;

		// PeekPointerInput
		internal const Int32 PA_ACTIVATE = 1;
		internal const Int32 PA_NOACTIVATE = 3;
		internal const int MAX_TOUCH_COUNT = 256;

		/// <summary>
		/// The pointer id is the low 16 bits of wParam; the pointer flags sit in the high 16 bits,
		/// which IS_POINTER_FLAG_SET tests.
		/// </summary>
		internal static int GET_POINTER_ID (IntPtr wParam) {
			return LOWORD (wParam);
		}

		internal static bool IS_POINTER_FLAG_SET (IntPtr wParam, POINTER_MESSAGE_FLAG flag) {
			return (HIWORD (wParam) & (int)flag) != 0;
		}

		/// <summary>
		/// HIWORD and LOWORD mask to unsigned 16-bit values, while GET_X and GET_Y cast to short
		/// and so can return negatives.
		/// </summary>
		internal static int HIWORD (IntPtr wParam) {
			return (int)((wParam.ToInt64 () >> 16) & 0xFFFF);
		}

		internal static int LOWORD (IntPtr wParam) {
			return (int)(wParam.ToInt64 () & 0xFFFF);
		}

		internal static int GET_WHEEL_DELTA (IntPtr wParam) {
			return GET_Y (wParam);
		}

		internal static int GET_X (IntPtr lParam) {
			return (short)(lParam.ToInt64 () & 0xFFFF);
		}

		internal static int GET_Y (IntPtr lParam) {
			return (short)((lParam.ToInt64 () >> 16) & 0xFFFF);
		}

		/// <summary>
		/// HRESULT convention: any non-negative value is success.
		/// </summary>
		internal static bool SUCCEEDED (IntPtr hr) {
			return (int)hr.ToInt64 () >= 0;
		}

		internal static bool FAILED (IntPtr hr) {
			return (int)hr.ToInt64 () < 0;
		}

		/// <summary>
		/// Reads the error saved by an import declared with SetLastError; zero means no error, and
		/// nothing is thrown.
		/// </summary>
		internal static void CheckLastError () {
			int error = Marshal.GetLastWin32Error ();
			if (error != 0) {
				throw new Win32Exception (error);
			}
		}

		[DllImport ("user32.dll", SetLastError = true)]
		static extern bool GetPointerInfo (int pointerID, ref POINTER_INFO pointerInfo);

		[DllImport ("user32.dll")]
		internal static extern bool ClientToScreen (IntPtr hWnd, ref POINT lpPoint);

		[DllImport ("user32.dll")]
		internal static extern bool MoveWindow (
			IntPtr hWnd,
			int X,
			int Y,
			int nWidth,
			int nHeight,
			bool bRepaint);
		#endregion
	}
}
