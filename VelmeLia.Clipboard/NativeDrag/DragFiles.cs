/*
 * Exposes a set of files to native drag-and-drop through a hand-built COM data object whose method
 * tables are static arrays of function pointers to managed delegates. The caller hands the pointer
 * from CreateDataObject to the native side. That side asks for the descriptor list, a preferred
 * effect and one stream object per file. Each stream opens its managed source through openStream
 * only after Dropped is set. Every native object carries a reference count and a GCHandle back to
 * itself, and all of them share one DragFiles owner. The owner's flags, open-stream set and
 * operation counter record how the transfer went.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using VelmeLia.ClipboardStreaming;

namespace VelmeLia.NativeDrag {
	public sealed class DragFiles : IDisposable {
		public readonly ClipboardFiles.Entry[] Entries;
		/// <summary>
		/// Counts live native stream objects, not opened managed streams: a stream object counts
		/// from creation even if it is never read.
		/// </summary>
		public int ActiveStreams { get { return Volatile.Read(ref activeStreams); } }
		/// <summary>
		/// Reports true between the async StartOperation and EndOperation calls made by the drop
		/// target.
		/// </summary>
		public bool InOperation { get { return Volatile.Read(ref operations) > 0; } }
		/// <summary>
		/// Requested turns true on the first successful open request. Delivered and Cancelled are
		/// set from native callbacks or Dispose. Dropped must be set by the caller before any
		/// stream can be opened.
		/// </summary>
		public volatile bool Requested, Cancelled, Delivered, Dropped;
		private readonly Func<int, Stream> openStream;
		private readonly HashSet<Stream> streams = new HashSet<Stream>();
		/// <summary>
		/// Both fields are changed only through Interlocked or read through Volatile, because
		/// native callbacks may arrive on other threads.
		/// </summary>
		private int operations, activeStreams;
		private bool asyncMode = true;
		/// <summary>
		/// Raised with true when an async operation starts and false when it ends, on whatever
		/// thread makes the native call.
		/// </summary>
		public Action<bool> OperationChanged;
		public DragFiles(string manifest, Func<int, Stream> openStream) {
			if (openStream == null) throw new ArgumentNullException("openStream");
			Entries = ClipboardFiles.Parse(manifest); this.openStream = openStream;
		}
		/// <summary>
		/// The returned pointer starts with one reference, which belongs to the caller and must be
		/// released through the object's own Release slot.
		/// </summary>
		public IntPtr CreateDataObject() { return new Native(this, 0, 0).Pointer; }
		/// <summary>
		/// Setting Cancelled first makes later Read and Open calls fail with a cancellation result
		/// instead of opening new streams.
		/// </summary>
		public void Dispose() { Cancelled = true; CancelStreams(); }
		/// <summary>
		/// Called lazily by a stream object on its first Read. Before Dropped is set it throws a
		/// COMException with that HRESULT, which Read turns into its return code.
		/// </summary>
		private Stream Open(int index) {
			if (Cancelled) throw new OperationCanceledException();
			if (!Dropped) throw new COMException("Datei noch nicht abgelegt.", unchecked((int)0x8000000A));
			Requested = true;
			Stream stream = openStream(index);
			// Cancelled is checked again under the lock because Dispose may have run while
			// openStream was working. The new stream is then disposed here, since CancelStreams
			// has already taken its snapshot.
			lock (streams) { if (Cancelled) { stream.Dispose(); throw new OperationCanceledException(); } streams.Add(stream); }
			return stream;
		}
		/// <summary>
		/// Removes the stream from the tracked set before disposing it, so a later CancelStreams
		/// snapshot no longer includes it.
		/// </summary>
		private void CloseStream(Stream stream) { if (stream == null) return; lock (streams) streams.Remove(stream); stream.Dispose(); }
		private void CancelStreams() {
			Stream[] all;
			// The set is copied under the lock and the streams are disposed outside it, so a slow
			// Dispose does not block Open or CloseStream. Errors are swallowed so that one failing
			// stream does not stop the rest.
			lock (streams) { all = new Stream[streams.Count]; streams.CopyTo(all); }
			foreach (Stream stream in all) { try { stream.Dispose(); } catch { } }
		}
		/// <summary>
		/// One class serves every native object. kind 0 is the data object, 1 a format enumerator,
		/// 2 a file stream and 3 the async companion of a data object.
		/// </summary>
		private sealed class Native {
			private const int NotImpl = unchecked((int)0x80004001), NoFormat = unchecked((int)0x80040064), E_POINTER = unchecked((int)0x80004003), E_NOINTERFACE = unchecked((int)0x80004002), E_INVALIDARG = unchecked((int)0x80070057), OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003), Canceled = unchecked((int)0x800704C7), STG_E_INVALIDFUNCTION = unchecked((int)0x80030001), STG_E_ACCESSDENIED = unchecked((int)0x80030005), STG_E_MEDIUMFULL = unchecked((int)0x80030070), STGTY_STREAM = 2, ReadBufferSize = 1048576, CopyBufferSize = 65536;
			private const uint STREAM_SEEK_SET = 0, STREAM_SEEK_CUR = 1, STREAM_SEEK_END = 2;
			private static readonly Guid Unknown = new Guid("00000000-0000-0000-C000-000000000046"), Data = new Guid("0000010e-0000-0000-C000-000000000046"), Enum = new Guid("00000103-0000-0000-C000-000000000046"), Stream = new Guid("0000000c-0000-0000-C000-000000000046"), Sequential = new Guid("0c733a30-2a1c-11ce-ade5-00aa0044773d"), Async = new Guid("3d8b0590-f691-11d2-8ea9-006097df5bd4"), MarshalId = new Guid("00000003-0000-0000-C000-000000000046");
			/// <summary>
			/// Format ids are registered once when the type initializes and narrowed to short to
			/// match the Id field of Format.
			/// </summary>
			private static readonly short Descriptor = (short)RegisterClipboardFormat("FileGroupDescriptorW");
			private static readonly short Contents = (short)RegisterClipboardFormat("FileContents");
			private static readonly short Preferred = (short)RegisterClipboardFormat("Preferred DropEffect");
			private static readonly short Performed = (short)RegisterClipboardFormat("Performed DropEffect");
			private static readonly short Paste = (short)RegisterClipboardFormat("Paste Succeeded");
			/// <summary>
			/// Roots holds every delegate placed in a table, so the garbage collector cannot
			/// reclaim one while native code still holds its function pointer.
			/// </summary>
			private static readonly List<Delegate> Roots = new List<Delegate>(); private static readonly IntPtr DataTable, AsyncTable, EnumTable, StreamTable;
			/// <summary>
			/// Tests the concrete delegate type so each call uses the generic overload for that
			/// exact type. A delegate of any unlisted type throws NotSupportedException.
			/// </summary>
			private static IntPtr Thunk(Delegate d) {
				OperationEnd end = d as OperationEnd; if (end != null) return Marshal.GetFunctionPointerForDelegate(end);
				Query query = d as Query; if (query != null) return Marshal.GetFunctionPointerForDelegate(query);
				One one = d as One; if (one != null) return Marshal.GetFunctionPointerForDelegate(one);
				Two two = d as Two; if (two != null) return Marshal.GetFunctionPointerForDelegate(two);
				Three three = d as Three; if (three != null) return Marshal.GetFunctionPointerForDelegate(three);
				Four four = d as Four; if (four != null) return Marshal.GetFunctionPointerForDelegate(four);
				EnumNext next = d as EnumNext; if (next != null) return Marshal.GetFunctionPointerForDelegate(next);
				WithInt value = d as WithInt; if (value != null) return Marshal.GetFunctionPointerForDelegate(value);
				Advise advise = d as Advise; if (advise != null) return Marshal.GetFunctionPointerForDelegate(advise);
				EnumFormats efmt = d as EnumFormats; if (efmt != null) return Marshal.GetFunctionPointerForDelegate(efmt);
				StreamIO rw = d as StreamIO; if (rw != null) return Marshal.GetFunctionPointerForDelegate(rw);
				Seek seek = d as Seek; if (seek != null) return Marshal.GetFunctionPointerForDelegate(seek);
				Size size = d as Size; if (size != null) return Marshal.GetFunctionPointerForDelegate(size);
				Copy copy = d as Copy; if (copy != null) return Marshal.GetFunctionPointerForDelegate(copy);
				Region region = d as Region; if (region != null) return Marshal.GetFunctionPointerForDelegate(region);
				Stat stat = d as Stat; if (stat != null) return Marshal.GetFunctionPointerForDelegate(stat);
				throw new NotSupportedException("Unknown COM ABI delegate.");
			}
			/// <summary>
			/// Writes one function pointer per entry in the order given, so argument order must
			/// match the interface's slot order. The three IUnknown entries always come first.
			/// </summary>
			private static IntPtr Table(params Delegate[] methods) { IntPtr table = Marshal.AllocHGlobal(methods.Length * IntPtr.Size); for (int i = 0; i < methods.Length; i++) { Roots.Add(methods[i]); Marshal.WriteIntPtr(table, i * IntPtr.Size, Thunk(methods[i])); } return table; }
			static Native() {
				// Slots this class does not support return NotImpl or the advise-not-supported
				// code, but they must still be present to keep the later slots at their offsets.
				DataTable = Table((Query)QI, (One)Add, (One)Free, (Three)Get, (Three)((s, a, b) => NotImpl), (Two)Check, (Three)((s, a, b) => NotImpl), (Four)Set, (EnumFormats)Formats, (Advise)((s, a, b, c, d) => OLE_E_ADVISENOTSUPPORTED), (WithInt)((s, a) => NotImpl), (Two)((s, a) => NotImpl));
				AsyncTable = Table((Query)QI, (One)Add, (One)Free, (WithInt)SetAsync, (Two)GetAsync, (Two)StartOperation, (Two)InOperation, (OperationEnd)EndOperation);
				EnumTable = Table((Query)QI, (One)Add, (One)Free, (EnumNext)Next, (WithInt)Skip, (One)Reset, (Two)Clone);
				// Write always returns access denied and Commit succeeds doing nothing. CopyTo and
				// Clone have real bodies, while size, revert and region calls return NotImpl.
				StreamTable = Table((Query)QI, (One)Add, (One)Free, (StreamIO)Read, (StreamIO)((s, a, b, c) => STG_E_ACCESSDENIED), (Seek)SeekTo, (Size)((s, a) => NotImpl), (Copy)CopyTo, (WithInt)((s, a) => 0), (One)((s) => NotImpl), (Region)((s, a, b, c) => NotImpl), (Region)((s, a, b, c) => NotImpl), (Stat)Stats, (Two)Clone);
			}
			internal IntPtr Pointer; private readonly DragFiles owner; private readonly int kind, index; private Stream file; private IntPtr marshaler = IntPtr.Zero; private readonly Native identity;
			private int references = 1, position; private long offset; private readonly object sync = new object();
			/// <summary>
			/// Pointer is a two-slot block: the table pointer followed by a GCHandle to this
			/// instance. At uses that layout to find the managed object for each call. A companion
			/// keeps its data object alive by retaining it. A stream counts itself in activeStreams
			/// and aggregates a free-threaded marshaler with Pointer as outer. If that fails,
			/// Release undoes the count and frees the block before the HRESULT is thrown.
			/// </summary>
			internal Native(DragFiles owner, int kind, int index, Native identity = null) { this.owner = owner; this.kind = kind; this.index = index; this.identity = identity ?? this; Pointer = Marshal.AllocHGlobal(IntPtr.Size * 2); Marshal.WriteIntPtr(Pointer, kind == 0 ? DataTable : kind == 1 ? EnumTable : kind == 3 ? AsyncTable : StreamTable); Marshal.WriteIntPtr(Pointer, IntPtr.Size, GCHandle.ToIntPtr(GCHandle.Alloc(this))); if (kind == 3) this.identity.Retain(); if (kind == 2) { Interlocked.Increment(ref owner.activeStreams); int result = CoCreateFreeThreadedMarshaler(Pointer, out marshaler); if (result < 0) { Release(); Marshal.ThrowExceptionForHR(result); } } }
			private static Native At(IntPtr p) { return (Native)GCHandle.FromIntPtr(Marshal.ReadIntPtr(p, IntPtr.Size)).Target; }
			internal void Retain() { Interlocked.Increment(ref references); }
			/// <summary>
			/// When the count reaches zero the object tears down in this order: close its file,
			/// drop the stream count, release the marshaler, release the retained data object, then
			/// free the handle and the block. Pointer must not be used afterwards.
			/// </summary>
			internal int Release() { if (Interlocked.Decrement(ref references) != 0) return references; if (file != null) owner.CloseStream(file); if (kind == 2) Interlocked.Decrement(ref owner.activeStreams); if (marshaler != IntPtr.Zero) Marshal.Release(marshaler); if (kind == 3) identity.Release(); GCHandle.FromIntPtr(Marshal.ReadIntPtr(Pointer, IntPtr.Size)).Free(); Marshal.FreeHGlobal(Pointer); return 0; }
			private static int QI(IntPtr s, IntPtr id, IntPtr output) {
				// The output is cleared first so that every failure path leaves a null interface
				// pointer.
				if (output == IntPtr.Zero || id == IntPtr.Zero) return E_POINTER; Marshal.WriteIntPtr(output, IntPtr.Zero);
				try {
					Guid iid = Marshal.PtrToStructure<Guid>(id); Native self = At(s);
					// A marshaling request on a stream goes to the free-threaded marshaler, which
					// lets the stream be used across apartments.
					if (self.kind == 2 && iid == MarshalId) { IntPtr result; int hr = Marshal.QueryInterface(self.marshaler, ref iid, out result); Marshal.WriteIntPtr(output, result); return hr; }
					// Each Async request on a data object creates a new companion whose single
					// reference goes to the caller.
					if (self.kind == 0 && iid == Async) { Marshal.WriteIntPtr(output, new Native(self.owner, 3, 0, self).Pointer); return 0; }
					// Returning the data object itself for IUnknown and data requests keeps
					// identity consistent: a query through the companion yields the same pointer
					// as the original object.
					if (self.kind == 3 && (iid == Unknown || iid == Data)) { self.identity.Retain(); Marshal.WriteIntPtr(output, self.identity.Pointer); return 0; }
					// A stream also answers the Sequential id, because its table starts with the
					// read and write slots that interface defines.
					if (iid != Unknown && iid != (self.kind == 0 ? Data : self.kind == 1 ? Enum : self.kind == 3 ? Async : Stream) && !(self.kind == 2 && iid == Sequential)) return E_NOINTERFACE;
					Add(s); Marshal.WriteIntPtr(output, s); return 0;
				} catch (Exception exception) { return Marshal.GetHRForException(exception); }
			}
			private static int SetAsync(IntPtr s, uint value) { At(s).owner.asyncMode = value != 0; return 0; }
			private static int GetAsync(IntPtr s, IntPtr output) { Marshal.WriteInt32(output, At(s).owner.asyncMode ? 1 : 0); return 0; }
			private static int StartOperation(IntPtr s, IntPtr context) { DragFiles owner = At(s).owner; Interlocked.Increment(ref owner.operations); if (owner.OperationChanged != null) owner.OperationChanged(true); return 0; }
			private static int InOperation(IntPtr s, IntPtr output) { Marshal.WriteInt32(output, At(s).owner.InOperation ? 1 : 0); return 0; }
			/// <summary>
			/// The counter is decremented only while positive, so an unmatched end call cannot push
			/// it below zero. A failing result cancels open streams. Otherwise the low bit of
			/// effect marks the files as delivered.
			/// </summary>
			private static int EndOperation(IntPtr s, int result, IntPtr context, uint effect) { DragFiles owner = At(s).owner; if (Volatile.Read(ref owner.operations) > 0) Interlocked.Decrement(ref owner.operations); if (result < 0) owner.CancelStreams(); else if ((effect & 1) != 0) owner.Delivered = true; if (owner.OperationChanged != null) owner.OperationChanged(false); return 0; }
			private static int Add(IntPtr s) { return Interlocked.Increment(ref At(s).references); }
			private static int Free(IntPtr s) { return At(s).Release(); }
			/// <summary>
			/// Index -1 on each listed entry stands for all file contents rather than one file.
			/// </summary>
			private static Format[] Available() { return new[] { new Format { Id = Descriptor, Aspect = 1, Index = -1, Medium = 1 }, new Format { Id = Contents, Aspect = 1, Index = -1, Medium = 4 }, new Format { Id = Preferred, Aspect = 1, Index = -1, Medium = 1 } }; }
			/// <summary>
			/// Contents needs a stream-capable medium and an index inside Entries. For example,
			/// with three entries index 3 gives NoFormat. The other two formats need the
			/// global-memory medium bit.
			/// </summary>
			private static int Check(IntPtr s, IntPtr p) { Format format = Marshal.PtrToStructure<Format>(p); if (format.Aspect != 1 || format.Target != IntPtr.Zero) return NoFormat; if (format.Id == Contents) return (format.Medium & 4) != 0 && format.Index >= 0 && format.Index < At(s).owner.Entries.Length ? 0 : NoFormat; return (format.Id == Descriptor || format.Id == Preferred) && (format.Medium & 1) != 0 ? 0 : NoFormat; }
			/// <summary>
			/// The block is unlocked before it is returned, and it belongs to whoever receives the
			/// medium. If locking fails, the handle is freed so nothing leaks.
			/// </summary>
			private static IntPtr Memory(byte[] bytes) { IntPtr data = GlobalAlloc(66, (UIntPtr)(uint)bytes.Length); if (data == IntPtr.Zero) throw new OutOfMemoryException(); IntPtr locked = GlobalLock(data); if (locked == IntPtr.Zero) { GlobalFree(data); throw new OutOfMemoryException(); } Marshal.Copy(bytes, 0, locked, bytes.Length); GlobalUnlock(data); return data; }
			private static int Get(IntPtr s, IntPtr p, IntPtr medium) {
				try { int checkResult = Check(s, p); if (checkResult != 0) return checkResult; Native self = At(s); Format format = Marshal.PtrToStructure<Format>(p); Medium result = new Medium();
					// Every Contents request creates a new stream object with one reference for
					// the caller. Its file is not opened until the first Read.
					if (format.Id == Contents) { if (self.owner.Cancelled) return Canceled; result.Type = 4; result.Value = new Native(self.owner, 2, format.Index).Pointer; } else {
						// The descriptor buffer holds a 4-byte count followed by one zeroed
						// 592-byte record per entry. With two entries that is 1188 bytes. Each
						// record gets flags, then a directory or plain-file attribute at 36, a UTC
						// file time at 56 when Modified is set, and the size split at 64 and 68.
						// The UTF-16 path starts at 72. For example, size 5000000000 is written as
						// high 1 and low 705032704.
						result.Type = 1; byte[] bytes; if (format.Id == Preferred) bytes = BitConverter.GetBytes(1);
						else { bytes = new byte[4 + 296 * 2 * self.owner.Entries.Length]; Buffer.BlockCopy(BitConverter.GetBytes(self.owner.Entries.Length), 0, bytes, 0, 4); for (int i = 0; i < self.owner.Entries.Length; i++) { ClipboardFiles.Entry entry = self.owner.Entries[i]; int o = 4 + 592 * i; Buffer.BlockCopy(BitConverter.GetBytes((uint)(0x80004044 | (entry.Modified > 0 ? 0x20 : 0))), 0, bytes, o, 4); Buffer.BlockCopy(BitConverter.GetBytes(entry.Directory ? 0x10 : 0x80), 0, bytes, o + 36, 4); if (entry.Modified > 0) Buffer.BlockCopy(BitConverter.GetBytes(new DateTime(entry.Modified, DateTimeKind.Utc).ToFileTimeUtc()), 0, bytes, o + 56, 8); Buffer.BlockCopy(BitConverter.GetBytes((uint)(entry.Size >> 32)), 0, bytes, o + 64, 4); Buffer.BlockCopy(BitConverter.GetBytes((uint)entry.Size), 0, bytes, o + 68, 4); byte[] text = Encoding.Unicode.GetBytes(entry.Path); Buffer.BlockCopy(text, 0, bytes, o + 72, text.Length); }}
						result.Value = Memory(bytes);
					} Marshal.StructureToPtr(result, medium, false); return 0;
				} catch (Exception exception) { return Marshal.GetHRForException(exception); }
			}
			private static int Set(IntPtr s, IntPtr p, IntPtr medium, int release) {
				// Only global-memory values for the performed-effect and paste formats are read. A
				// set low bit marks delivery, an exact zero cancels open streams, and anything
				// else is ignored. The finally block releases the medium when asked, even if
				// reading throws.
				try { Format format = Marshal.PtrToStructure<Format>(p); Medium value = Marshal.PtrToStructure<Medium>(medium); if ((format.Id == Performed || format.Id == Paste) && value.Type == 1) { IntPtr locked = GlobalLock(value.Value); if (locked != IntPtr.Zero) { int flags = Marshal.ReadInt32(locked); GlobalUnlock(value.Value); if ((flags & 1) != 0) At(s).owner.Delivered = true; else if (flags == 0) At(s).owner.CancelStreams(); } } return 0; } finally { if (release != 0) ReleaseStgMedium(medium); }
			}
			/// <summary>
			/// Only direction 1 is served. Each call returns a new enumerator starting at position
			/// 0.
			/// </summary>
			private static int Formats(IntPtr s, uint direction, IntPtr output) { if (direction != 1) return NotImpl; Marshal.WriteIntPtr(output, new Native(At(s).owner, 1, 0).Pointer); return 0; }
			/// <summary>
			/// Copies up to count formats from the current position and returns 1 when fewer were
			/// available. For example, position 2 with count 3 writes one format, sets fetched to 1
			/// and returns 1.
			/// </summary>
			private static int Next(IntPtr s, uint count, IntPtr values, IntPtr fetched) { Native self = At(s); Format[] available = Available(); int done = 0; while (done < count && self.position < available.Length) Marshal.StructureToPtr(available[self.position++], IntPtr.Add(values, done++ * Marshal.SizeOf<Format>()), false); if (fetched != IntPtr.Zero) Marshal.WriteInt32(fetched, done); return done == count ? 0 : 1; }
			/// <summary>
			/// Moves the position at most to the end. For example, position 1 with count 5 advances
			/// to 3 and returns 1.
			/// </summary>
			private static int Skip(IntPtr s, uint count) { Native self = At(s); uint remains = (uint)Math.Max(0, Available().Length - self.position); self.position += (int)Math.Min(count, remains); return count <= remains ? 0 : 1; }
			private static int Reset(IntPtr s) { At(s).position = 0; return 0; }
			/// <summary>
			/// Enumerator and stream tables share this method. The copy is a separate object with
			/// the same owner and index, its own reference and its own position and offset. A
			/// stream copy opens its own managed stream on its first Read.
			/// </summary>
			private static int Clone(IntPtr s, IntPtr output) { Native self = At(s); Native copy; lock (self.sync) { copy = new Native(self.owner, self.kind, self.index); copy.position = self.position; copy.offset = self.offset; Marshal.WriteIntPtr(output, copy.Pointer); return 0; } }
			private static int Read(IntPtr s, IntPtr bytes, uint count, IntPtr done) {
				// The managed Position is set from offset on every call, because SeekTo only moves
				// offset. Reads under the lock therefore continue where the last Read or Seek left
				// off.
				try { if (done != IntPtr.Zero) Marshal.WriteInt32(done, 0); Native self = At(s); if (self.owner.Cancelled) return Canceled; if (count == 0) return 0; if (bytes == IntPtr.Zero) return E_POINTER; lock (self.sync) { if (self.file == null) self.file = self.owner.Open(self.index); self.file.Position = self.offset;
						// Reads at most 1 MiB per pass and checks Cancelled between passes. The
						// running total is written to done as it grows, so callers can see partial
						// progress even when an error return follows.
						byte[] buffer = new byte[Math.Min(count, ReadBufferSize)]; uint total = 0; while (total < count) { if (self.owner.Cancelled) return Canceled; int read = self.file.Read(buffer, 0, (int)Math.Min(count - total, (uint)buffer.Length)); if (read == 0) break; Marshal.Copy(buffer, 0, new IntPtr(checked(bytes.ToInt64() + total)), read); self.offset += read; total += (uint)read; if (done != IntPtr.Zero) Marshal.WriteInt32(done, (int)total); }
						// A short count, for example from reaching the end of the file, returns 1
						// rather than an error.
						if (done != IntPtr.Zero) Marshal.WriteInt32(done, (int)total); return total == count ? 0 : 1; }
				} catch (OperationCanceledException) { return Canceled; } catch (Exception exception) { return Marshal.GetHRForException(exception); }
			}
			/// <summary>
			/// The end origin uses the entry's declared Size, not the length of the managed stream.
			/// With Size 100, seeking -10 from the end gives 90. A negative result, an unknown
			/// origin or overflow in the checked sum all return STG_E_INVALIDFUNCTION.
			/// </summary>
			private static int SeekTo(IntPtr s, long offset, uint origin, IntPtr position) { try { Native self = At(s); if (origin > STREAM_SEEK_END) return STG_E_INVALIDFUNCTION; lock (self.sync) { long next = checked((origin == STREAM_SEEK_SET ? 0 : origin == STREAM_SEEK_CUR ? self.offset : self.owner.Entries[self.index].Size) + offset); if (next < 0) return STG_E_INVALIDFUNCTION; self.offset = next; if (position != IntPtr.Zero) Marshal.WriteInt64(position, next); } return 0; } catch { return STG_E_INVALIDFUNCTION; } }
			/// <summary>
			/// The whole structure is zeroed, leaving the name pointer null. Then the type is
			/// written just after that pointer and the entry size at the next 8-byte slot, whose
			/// offset depends on pointer width.
			/// </summary>
			private static int Stats(IntPtr s, IntPtr stat, uint flags) { for (int i = 0; i < (IntPtr.Size == 8 ? 80 : 72); i += 4) Marshal.WriteInt32(stat, i, 0); Marshal.WriteInt32(stat, IntPtr.Size, STGTY_STREAM); Marshal.WriteInt64(stat, IntPtr.Size == 8 ? 16 : 8, At(s).owner.Entries[At(s).index].Size); return 0; }
			private static int CopyTo(IntPtr s, IntPtr dest, long size, IntPtr read, IntPtr written) {
				if (size < 0) return E_INVALIDARG; long copied = 0; IntPtr buffer = Marshal.AllocHGlobal(CopyBufferSize); IntPtr done = Marshal.AllocHGlobal(4);
				// Slot 4 of the destination table is its Write method, the same position Write
				// occupies in this class's StreamTable after the three IUnknown slots and Read.
				try { StreamIO write = Marshal.GetDelegateForFunctionPointer<StreamIO>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(dest), 4 * IntPtr.Size));
					while (copied < size) { int result = Read(s, buffer, (uint)Math.Min(CopyBufferSize, size - copied), done); if (result < 0) return result; int count = Marshal.ReadInt32(done); if (count == 0) break; result = write(dest, buffer, (uint)count, done); if (result < 0) return result; if (Marshal.ReadInt32(done) != count) return STG_E_MEDIUMFULL; copied += count; } return copied == size ? 0 : 1;
				} finally { if (read != IntPtr.Zero) Marshal.WriteInt64(read, copied); if (written != IntPtr.Zero) Marshal.WriteInt64(written, copied); Marshal.FreeHGlobal(buffer); Marshal.FreeHGlobal(done); }
			}
		}
		/// <summary>
		/// Every delegate takes the object pointer first and uses stdcall, matching the COM calling
		/// convention.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int One(IntPtr self);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int Three(IntPtr self, IntPtr a, IntPtr b);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int StreamIO(IntPtr self, IntPtr bytes, uint count, IntPtr done);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int Seek(IntPtr self, long offset, uint origin, IntPtr position);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Query(IntPtr self, IntPtr iid, IntPtr output);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Two(IntPtr self, IntPtr a);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Four(IntPtr self, IntPtr a, IntPtr b, int c);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int WithInt(IntPtr self, uint value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumFormats(IntPtr self, uint direction, IntPtr output);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumNext(IntPtr self, uint count, IntPtr values, IntPtr fetched);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Advise(IntPtr self, IntPtr format, uint flags, IntPtr sink, IntPtr connection);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int OperationEnd(IntPtr self, int result, IntPtr context, uint effect);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Size(IntPtr self, long size);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Copy(IntPtr self, IntPtr dest, long size, IntPtr read, IntPtr written);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Region(IntPtr self, long offset, long size, uint type);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Stat(IntPtr self, IntPtr stat, uint flags);
		/// <summary>
		/// Fields follow the native layout in order. Id is a short to match the registered format
		/// values stored above.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] private struct Format { public short Id; public IntPtr Target; public uint Aspect; public int Index; public uint Medium; }
		[StructLayout(LayoutKind.Sequential)] private struct Medium { public uint Type; public IntPtr Value; public IntPtr Owner; }
		[DllImport("ole32.dll")] private static extern int CoCreateFreeThreadedMarshaler(IntPtr outer, out IntPtr marshaler);
		[DllImport("ole32.dll")] private static extern void ReleaseStgMedium(IntPtr p);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClipboardFormat(string name);
		[DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr size);
		[DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr p);
		[DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr p);
		[DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr p);
	}
}
