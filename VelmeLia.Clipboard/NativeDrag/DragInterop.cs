using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace VelmeLia.NativeDrag {
	// The Windows side of a drag gesture: OLE drag source for offered files and
	// a drop target under the cursor that captures a local drag.
	internal static class DragInterop {
		private const int Drop = 0x40100, Cancel = 0x40101, DefaultCursors = 0x40102;
		private const uint Copy = 1;
		public static bool LeftButtonHeld { get { return (GetAsyncKeyState(0x01) & 0x8000) != 0; } }

		public static Task<bool> StartAsync(DragFiles files) {
			TaskCompletionSource<bool> result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			Start(delegate {
				IntPtr data = files.CreateDataObject();
				try {
					uint effect;
					int hr = DoDragDrop(data, new DropSource(files), Copy, out effect);
					if (hr < 0) Marshal.ThrowExceptionForHR(hr);
					// Explorer may extract asynchronously after the drop; the files stay open until it is done.
					while (hr == Drop && !files.Cancelled && (files.InOperation || files.ActiveStreams > 0)) Thread.Sleep(100);
					result.TrySetResult(hr == Drop && ((effect & Copy) != 0 || files.Delivered));
				} finally { Marshal.Release(data); }
			}, exception => result.TrySetException(exception));
			return result.Task;
		}

		public static Task<string[]> CaptureAsync(Func<bool> stillCurrent) {
			TaskCompletionSource<string[]> result = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			Start(delegate {
				NativeWindow window = new NativeWindow(); bool registered = false; System.Windows.Forms.Timer timer = null;
				try {
					Point at = Cursor.Position;
					window.CreateHandle(new CreateParams { X = at.X - 16, Y = at.Y - 16, Width = 32, Height = 32, Style = unchecked((int)0x90000000), ExStyle = 0x08080088 });
					SetLayeredWindowAttributes(window.Handle, 0, 1, 2);
					DropTarget target = new DropTarget();
					Marshal.ThrowExceptionForHR(RegisterDragDrop(window.Handle, target)); registered = true;
					DateTime released = DateTime.MaxValue;
					timer = new System.Windows.Forms.Timer { Interval = 50 };
					timer.Tick += delegate {
						if (target.Paths != null || !stillCurrent()) Application.ExitThread();
						else if (LeftButtonHeld) { released = DateTime.MaxValue; at = Cursor.Position; SetWindowPos(window.Handle, new IntPtr(-1), at.X - 16, at.Y - 16, 32, 32, 0x10); }
						else if (released == DateTime.MaxValue) released = DateTime.UtcNow;
						else if (DateTime.UtcNow - released > TimeSpan.FromSeconds(1)) Application.ExitThread();
					};
					timer.Start();
					Application.Run();
					result.TrySetResult(target.Paths != null && stillCurrent() ? target.Paths : new string[0]);
				} finally {
					if (timer != null) timer.Dispose();
					if (registered) RevokeDragDrop(window.Handle);
					if (window.Handle != IntPtr.Zero) window.DestroyHandle();
				}
			}, exception => result.TrySetException(exception));
			return result.Task;
		}

		private static void Start(Action run, Action<Exception> fail) {
			Thread thread = new Thread(delegate() {
				bool ole = false;
				try { Marshal.ThrowExceptionForHR(OleInitialize(IntPtr.Zero)); ole = true; run(); }
				catch (Exception exception) { fail(exception); }
				finally { if (ole) OleUninitialize(); }
			}) { IsBackground = true, Name = "VelmeLia drag" };
			thread.SetApartmentState(ApartmentState.STA); thread.Start();
		}

		private sealed class DropSource : IDropSource {
			private readonly DragFiles files;
			internal DropSource(DragFiles files) { this.files = files; }
			public int QueryContinueDrag(int escapePressed, uint keyState) {
				if (escapePressed != 0 || files.Cancelled) return Cancel;
				if ((keyState & 1) != 0) return 0;
				files.Dropped = true; return Drop;
			}
			public int GiveFeedback(uint effect) { return DefaultCursors; }
		}

		private sealed class DropTarget : IDropTarget {
			internal volatile string[] Paths;
			private uint allowed;
			public int DragEnter(IDataObject data, uint keyState, long point, ref uint effect) { FORMATETC format = HDrop(); allowed = data.QueryGetData(ref format) == 0 ? effect & Copy : 0; effect = allowed; return 0; }
			public int DragOver(uint keyState, long point, ref uint effect) { effect = allowed; return 0; }
			public int DragLeave() { return 0; }
			public int Drop(IDataObject data, uint keyState, long point, ref uint effect) {
				try {
					FORMATETC format = HDrop(); STGMEDIUM medium; data.GetData(ref format, out medium);
					try {
						uint count = DragQueryFile(medium.unionmember, 0xFFFFFFFF, null, 0); string[] paths = new string[count];
						for (uint i = 0; i < count; i++) { StringBuilder path = new StringBuilder((int)DragQueryFile(medium.unionmember, i, null, 0) + 1); DragQueryFile(medium.unionmember, i, path, (uint)path.Capacity); paths[i] = path.ToString(); }
						effect &= Copy; Paths = paths; return 0;
					} finally { ReleaseStgMedium(ref medium); }
				} catch (Exception exception) { effect = 0; Paths = new string[0]; return Marshal.GetHRForException(exception); }
			}
			private static FORMATETC HDrop() { return new FORMATETC { cfFormat = 15, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL }; }
		}

		[ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IDropSource {
			[PreserveSig] int QueryContinueDrag(int escapePressed, uint keyState);
			[PreserveSig] int GiveFeedback(uint effect);
		}
		[ComImport, Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IDropTarget {
			[PreserveSig] int DragEnter(IDataObject data, uint keyState, long point, ref uint effect);
			[PreserveSig] int DragOver(uint keyState, long point, ref uint effect);
			[PreserveSig] int DragLeave();
			[PreserveSig] int Drop(IDataObject data, uint keyState, long point, ref uint effect);
		}
		[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
		[DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr window, uint key, byte alpha, uint flags);
		[DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
		[DllImport("ole32.dll")] private static extern int OleInitialize(IntPtr p);
		[DllImport("ole32.dll")] private static extern void OleUninitialize();
		[DllImport("ole32.dll")] private static extern int DoDragDrop(IntPtr data, IDropSource source, uint allowed, out uint effect);
		[DllImport("ole32.dll")] private static extern int RegisterDragDrop(IntPtr window, IDropTarget target);
		[DllImport("ole32.dll")] private static extern int RevokeDragDrop(IntPtr window);
		[DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder path, uint size);
	}
}
