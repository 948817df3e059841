/*
 * Puts a list of files on the Windows clipboard as virtual files whose bytes are produced only
 * when a paste target reads them. The constructor parses a text manifest into Entries. Publish
 * then starts an STA thread that places a hand-built COM data object on the clipboard and runs a
 * message loop. A paste target reads the descriptor block built from Entries and asks for per-file
 * stream objects, which call the openStream callback on their first Read. The Cancelled, Requested
 * and Delivered flags and the set of open streams are shared between those COM callbacks and the
 * caller; Dispose cancels the streams and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace VelmeLia.ClipboardStreaming
{
    public sealed class ClipboardFiles : IDisposable
    {
    /// <summary>
    /// One manifest line after validation: Path is relative with backslash separators, Size is in
    /// bytes, Modified is UTC ticks or 0 when the line gave no date, and Directory entries always
    /// have Size 0.
    /// </summary>
    public sealed class Entry
    {
        public string Path;
        public long Size;
        public long Modified;
        public bool Directory;
    }

    /// <summary>
    /// A COM object built by hand: Pointer is a block whose first slot points to a static function
    /// table and whose second slot holds a GCHandle to this instance. The kind field picks the
    /// role: 0 is the data object, 1 the format enumerator, 2 a file stream and 3 the async helper
    /// that forwards identity to its data object.
    /// </summary>
    private sealed class Native
    {
        const int NotImpl = unchecked((int)0x80004001), NoFormat = unchecked((int)0x80040064);
        /// <summary>
        /// Format ids are registered once per process; the cast to short matches the 16-bit id
        /// field of Format.
        /// </summary>
        static readonly short Descriptor = (short)RegisterClipboardFormat("FileGroupDescriptorW");
        static readonly short Contents = (short)RegisterClipboardFormat("FileContents");
        static readonly short Preferred = (short)RegisterClipboardFormat("Preferred DropEffect");
        static readonly short Performed = (short)RegisterClipboardFormat("Performed DropEffect");
        static readonly short Paste = (short)RegisterClipboardFormat("Paste Succeeded");
        static readonly Guid Unknown = new Guid("00000000-0000-0000-C000-000000000046"), Data = new Guid("0000010e-0000-0000-C000-000000000046"),
            Enum = new Guid("00000103-0000-0000-C000-000000000046"), Stream = new Guid("0000000c-0000-0000-C000-000000000046"),
            Async = new Guid("3d8b0590-f691-11d2-8ea9-006097df5bd4"), Sequential = new Guid("0c733a30-2a1c-11ce-ade5-00aa0044773d"),
            MarshalId = new Guid("00000003-0000-0000-C000-000000000046");
        /// <summary>
        /// Holds every delegate placed in a table so the garbage collector never frees them while
        /// native code still holds their function pointers; the tables and this list live for the
        /// whole process.
        /// </summary>
        static readonly List<Delegate> Roots = new List<Delegate>();
        /// <summary>
        /// Filled only by the static constructor; each entry order must match the slot order of the
        /// matching COM interface, because callers index into these tables by position.
        /// </summary>
        static readonly IntPtr DataTable, AsyncTable, EnumTable, StreamTable;
        readonly ClipboardFiles owner;
        readonly int kind, index;
        readonly object sync = new object();
        /// <summary>
        /// For kind 3 this is the data object whose identity it reports; for every other kind it is
        /// the object itself.
        /// </summary>
        readonly Native identity;
        internal IntPtr Pointer;
        /// <summary>
        /// references starts at 1 for the pointer handed out by whoever creates the object;
        /// position is the enumerator cursor into Available().
        /// </summary>
        int references = 1, position;
        /// <summary>
        /// Read/seek position of a stream object; it is kept apart from file.Position so clones
        /// keep independent positions.
        /// </summary>
        long offset;
        Stream file;
        IntPtr marshaler;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int One(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int WithInt(IntPtr self, uint value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Two(IntPtr self, IntPtr a);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int Three(IntPtr self, IntPtr a, IntPtr b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Four(IntPtr self, IntPtr a, IntPtr b, int c);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Query(IntPtr self, IntPtr iid, IntPtr output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Advise(IntPtr self, IntPtr format, uint flags, IntPtr sink, IntPtr connection);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OperationEnd(IntPtr self, int result, IntPtr context, uint effect);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumFormats(IntPtr self, uint direction, IntPtr output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumNext(IntPtr self, uint count, IntPtr values, IntPtr fetched);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int StreamIO(IntPtr self, IntPtr bytes, uint count, IntPtr done);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int Seek(IntPtr self, long offset, uint origin, IntPtr position);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Size(IntPtr self, long size);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Copy(IntPtr self, IntPtr dest, long size, IntPtr read, IntPtr written);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Region(IntPtr self, long offset, long size, uint type);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Stat(IntPtr self, IntPtr stat, uint flags);

        /// <summary>
        /// Sequential layouts matching the native format and storage-medium records; field order
        /// and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct Format { public short Id; public IntPtr Target; public uint Aspect; public int Index; public uint Medium; }
        [StructLayout(LayoutKind.Sequential)] struct Medium { public uint Type; public IntPtr Value, Owner; }

        /// <summary>
        /// GetFunctionPointerForDelegate needs the concrete delegate type, so each supported
        /// signature is tested in turn; a new delegate type added to a table must also be added
        /// here or the static constructor throws.
        /// </summary>
        static IntPtr Thunk(Delegate d)
        {
            if (d is OperationEnd) return Marshal.GetFunctionPointerForDelegate((OperationEnd)d);
            if (d is Query) return Marshal.GetFunctionPointerForDelegate((Query)d);
            if (d is One) return Marshal.GetFunctionPointerForDelegate((One)d);
            if (d is Two) return Marshal.GetFunctionPointerForDelegate((Two)d);
            if (d is Three) return Marshal.GetFunctionPointerForDelegate((Three)d);
            if (d is Four) return Marshal.GetFunctionPointerForDelegate((Four)d);
            if (d is EnumNext) return Marshal.GetFunctionPointerForDelegate((EnumNext)d);
            if (d is WithInt) return Marshal.GetFunctionPointerForDelegate((WithInt)d);
            if (d is Advise) return Marshal.GetFunctionPointerForDelegate((Advise)d);
            if (d is EnumFormats) return Marshal.GetFunctionPointerForDelegate((EnumFormats)d);
            if (d is StreamIO) return Marshal.GetFunctionPointerForDelegate((StreamIO)d);
            if (d is Seek) return Marshal.GetFunctionPointerForDelegate((Seek)d);
            if (d is Size) return Marshal.GetFunctionPointerForDelegate((Size)d);
            if (d is Copy) return Marshal.GetFunctionPointerForDelegate((Copy)d);
            if (d is Region) return Marshal.GetFunctionPointerForDelegate((Region)d);
            if (d is Stat) return Marshal.GetFunctionPointerForDelegate((Stat)d);
            throw new NotSupportedException("Unknown COM ABI delegate.");
        }
        /// <summary>
        /// Allocates one pointer per method and never frees it, because objects of every kind point
        /// at these tables for the life of the process.
        /// </summary>
        static IntPtr Table(params Delegate[] methods)
        {
            IntPtr table = Marshal.AllocHGlobal(methods.Length * IntPtr.Size);
            for (int i = 0; i < methods.Length; i++)
            {
                Roots.Add(methods[i]);
                Marshal.WriteIntPtr(table, i * IntPtr.Size, Thunk(methods[i]));
            }
            return table;
        }
        /// <summary>
        /// Writes the table for the given kind into the first slot and a normal GCHandle into the
        /// second, which keeps this instance alive until the final Release frees the handle.
        /// </summary>
        internal Native(ClipboardFiles owner, int kind, int index, Native identity = null)
        {
            this.owner = owner;
            this.kind = kind;
            this.index = index;
            this.identity = identity ?? this;
            Pointer = Marshal.AllocHGlobal(IntPtr.Size * 2);
            Marshal.WriteIntPtr(Pointer, kind == 0 ? DataTable : kind == 1 ? EnumTable : kind == 3 ? AsyncTable : StreamTable);
            Marshal.WriteIntPtr(Pointer, IntPtr.Size, GCHandle.ToIntPtr(GCHandle.Alloc(this)));
            // An async helper holds a reference on its data object so the data object outlives
            // every helper handed out.
            if (kind == 3) this.identity.Retain();
            if (kind != 2) return;
            Interlocked.Increment(ref owner.activeStreams);
            // Only stream objects get a free-threaded marshaler, aggregated with Pointer as the
            // outer object; if creation fails the object is released at once, which also undoes
            // the activeStreams increment, before the error is raised.
            int hr = CoCreateFreeThreadedMarshaler(Pointer, out marshaler);
            if (hr < 0) { Release(); Marshal.ThrowExceptionForHR(hr); }
        }
        /// <summary>
        /// Recovers the managed instance from a native this-pointer by reading the GCHandle stored
        /// in the second slot.
        /// </summary>
        static Native At(IntPtr p) { return (Native)GCHandle.FromIntPtr(Marshal.ReadIntPtr(p, IntPtr.Size)).Target; }
        internal void Retain() { Interlocked.Increment(ref references); }
        /// <summary>
        /// On the last reference it closes any opened file, updates activeStreams, drops the
        /// marshaler and the reference on the identity, then frees the handle and the native block;
        /// Pointer is invalid afterwards.
        /// </summary>
        internal int Release()
        {
            if (Interlocked.Decrement(ref references) != 0) return references;
            if (file != null) owner.CloseStream(file);
            if (kind == 2) Interlocked.Decrement(ref owner.activeStreams);
            if (marshaler != IntPtr.Zero) Marshal.Release(marshaler);
            if (kind == 3) identity.Release();
            GCHandle.FromIntPtr(Marshal.ReadIntPtr(Pointer, IntPtr.Size)).Free();
            Marshal.FreeHGlobal(Pointer);
            return 0;
        }
        /// <summary>
        /// Clears output first so every failure path leaves it zero, then answers by kind and
        /// interface id; every successful branch returns a pointer that the caller must release.
        /// </summary>
        static int QI(IntPtr s, IntPtr id, IntPtr output)
        {
            if (output == IntPtr.Zero || id == IntPtr.Zero) return unchecked((int)0x80004003);
            Marshal.WriteIntPtr(output, IntPtr.Zero);
            try
            {
                Guid iid = Marshal.PtrToStructure<Guid>(id); var native = At(s);
                if (native.kind == 2 && iid == MarshalId)
                {
                    IntPtr marshaled; int hr = Marshal.QueryInterface(native.marshaler, ref iid, out marshaled);
                    Marshal.WriteIntPtr(output, marshaled); return hr;
                }
                // Asking the data object for Async returns a new kind-3 object each time; its
                // constructor already retained the data object, and the new object starts with one
                // reference for the caller.
                if (native.kind == 0 && iid == Async) { Marshal.WriteIntPtr(output, new Native(native.owner, 3, 0, native).Pointer); return 0; }
                // Asking the async helper for Unknown or Data returns the data object itself, so
                // both report the same identity.
                if (native.kind == 3 && (iid == Unknown || iid == Data)) { native.identity.Retain(); Marshal.WriteIntPtr(output, native.identity.Pointer); return 0; }
                // Besides Unknown, each kind answers only its own interface; stream objects also
                // answer Sequential. Any other id returns the no-interface error.
                if (iid != Unknown && iid != (native.kind == 0 ? Data : native.kind == 1 ? Enum : native.kind == 3 ? Async : Stream) && !(native.kind == 2 && iid == Sequential)) return unchecked((int)0x80004002);
                Add(s); Marshal.WriteIntPtr(output, s); return 0;
            }
            catch (Exception x) { return Marshal.GetHRForException(x); }
        }
        static int SetAsync(IntPtr s, uint value) { At(s).owner.asyncMode = value != 0; return 0; }
        static int GetAsync(IntPtr s, IntPtr output) { Marshal.WriteInt32(output, At(s).owner.asyncMode ? 1 : 0); return 0; }
        /// <summary>
        /// Counts nested operations and tells the listener an operation started; OperationChanged
        /// runs on whatever thread the paste target calls from.
        /// </summary>
        static int StartOperation(IntPtr s, IntPtr context) { var owner = At(s).owner; Interlocked.Increment(ref owner.operations); if (owner.OperationChanged != null) owner.OperationChanged(true); return 0; }
        static int InOperation(IntPtr s, IntPtr output) { Marshal.WriteInt32(output, At(s).owner.InOperation ? 1 : 0); return 0; }
        static int EndOperation(IntPtr s, int result, IntPtr context, uint effect)
        {
            var owner = At(s).owner;
            // The counter never goes below zero even if EndOperation arrives without a matching
            // start.
            if (Volatile.Read(ref owner.operations) > 0) Interlocked.Decrement(ref owner.operations);
            // A failed result disposes every open source stream, while a success whose effect has
            // bit 1 set marks the files as delivered.
            if (result < 0) owner.CancelStreams(); else if ((effect & 1) != 0) owner.Delivered = true;
            if (owner.OperationChanged != null) owner.OperationChanged(false);
            return 0;
        }
        static int Add(IntPtr s) { return Interlocked.Increment(ref At(s).references); }
        static int Free(IntPtr s) { return At(s).Release(); }
        /// <summary>
        /// The three formats offered, in the order the enumerator returns them: the descriptor and
        /// the preferred effect in global memory (medium 1), the file contents as streams (medium
        /// 4).
        /// </summary>
        static Format[] Available() { return new[] { new Format { Id = Descriptor, Aspect = 1, Index = -1, Medium = 1 }, new Format { Id = Contents, Aspect = 1, Index = -1, Medium = 4 }, new Format { Id = Preferred, Aspect = 1, Index = -1, Medium = 1 } }; }
        /// <summary>
        /// Used both by the QueryGetData slot and by Get. Contents requests must allow the stream
        /// medium and carry an index inside Entries, for example index 2 is accepted only when
        /// there are at least 3 entries; the other two formats need the memory medium.
        /// </summary>
        static int Check(IntPtr s, IntPtr p)
        {
            var f = Marshal.PtrToStructure<Format>(p);
            if (f.Aspect != 1 || f.Target != IntPtr.Zero) return NoFormat;
            if (f.Id == Contents) return (f.Medium & 4) != 0 && f.Index >= 0 && f.Index < At(s).owner.Entries.Length ? 0 : NoFormat;
            return (f.Id == Descriptor || f.Id == Preferred ? f.Medium & 1 : 0) != 0 ? 0 : NoFormat;
        }
        /// <summary>
        /// Copies the bytes into a movable, zero-filled global block and returns it unlocked; the
        /// receiver of the medium owns it from then on.
        /// </summary>
        static IntPtr Memory(byte[] bytes)
        {
            IntPtr global = GlobalAlloc(0x42, (UIntPtr)(ulong)bytes.Length); if (global == IntPtr.Zero) throw new OutOfMemoryException();
            IntPtr target = GlobalLock(global); if (target == IntPtr.Zero) { GlobalFree(global); throw new OutOfMemoryException(); }
            Marshal.Copy(bytes, 0, target, bytes.Length); GlobalUnlock(global); return global;
        }
        /// <summary>
        /// Contents requests get a fresh stream object per call, with one reference that passes to
        /// the caller; other formats get a new global memory block.
        /// </summary>
        static int Get(IntPtr s, IntPtr p, IntPtr medium)
        {
            try
            {
                int hr = Check(s, p); if (hr != 0) return hr;
                var native = At(s); var requested = Marshal.PtrToStructure<Format>(p); var m = default(Medium);
                if (requested.Id == Contents)
                {
                    // No new streams are handed out after cancellation.
                    if (native.owner.Cancelled) return unchecked((int)0x800704C7);
                    m.Type = 4; m.Value = new Native(native.owner, 2, requested.Index).Pointer;
                }
                else
                {
                    m.Type = 1;
                    byte[] bytes;
                    // The preferred effect is always reported as the value 1 in a 4-byte block.
                    if (requested.Id == Preferred) bytes = BitConverter.GetBytes(1);
                    else
                    {
                        // A 4-byte count followed by one 592-byte record per entry; with 3 entries
                        // the block is 4 + 3 * 592 = 1780 bytes. The zero fill leaves unused
                        // fields empty and ends each name with a zero character.
                        bytes = new byte[4 + 592 * native.owner.Entries.Length];
                        Buffer.BlockCopy(BitConverter.GetBytes(native.owner.Entries.Length), 0, bytes, 0, 4);
                        for (int i = 0; i < native.owner.Entries.Length; i++)
                        {
                            var entry = native.owner.Entries[i]; int o = 4 + 592 * i;
                            // The flags word gets the extra 0x20 bit only when a modification time
                            // is known, matching the conditional write of the time field below.
                            Buffer.BlockCopy(BitConverter.GetBytes(unchecked((int)0x80004044u) | (entry.Modified > 0 ? 0x20 : 0)), 0, bytes, o, 4);
                            // Offset 36 holds the attribute value, 16 for directories and 128 for
                            // files.
                            Buffer.BlockCopy(BitConverter.GetBytes(entry.Directory ? 16 : 128), 0, bytes, o + 36, 4);
                            // Converts UTC ticks to a Windows file time; Parse rejects dates
                            // before 1601, so the conversion cannot fail.
                            if (entry.Modified > 0) Buffer.BlockCopy(BitConverter.GetBytes(new DateTime(entry.Modified, DateTimeKind.Utc).ToFileTimeUtc()), 0, bytes, o + 56, 8);
                            // The 64-bit size is split into its high and low 32-bit halves; for 5
                            // GiB (5368709120) the high half is 1 and the low half 1073741824.
                            Buffer.BlockCopy(BitConverter.GetBytes((uint)(entry.Size >> 32)), 0, bytes, o + 64, 4);
                            Buffer.BlockCopy(BitConverter.GetBytes((uint)entry.Size), 0, bytes, o + 68, 4);
                            byte[] path = Encoding.Unicode.GetBytes(entry.Path);
                            // Parse caps paths below 260 characters, so the UTF-16 name (at most
                            // 518 bytes) fits in the record after offset 72.
                            Buffer.BlockCopy(path, 0, bytes, o + 72, path.Length);
                        }
                    }
                    m.Value = Memory(bytes);
                }
                Marshal.StructureToPtr(m, medium, false);
                return 0;
            }
            catch (Exception x) { return Marshal.GetHRForException(x); }
        }
        /// <summary>
        /// Only the performed-effect and paste-succeeded notifications in global memory are read;
        /// every call returns success, and when release is nonzero the medium is released even if
        /// reading it threw.
        /// </summary>
        static int Set(IntPtr s, IntPtr p, IntPtr medium, int release)
        {
            try
            {
                var f = Marshal.PtrToStructure<Format>(p); var m = Marshal.PtrToStructure<Medium>(medium);
                if ((f.Id == Performed || f.Id == Paste) && m.Type == 1)
                {
                    IntPtr target = GlobalLock(m.Value);
                    if (target != IntPtr.Zero)
                    {
                        int result = Marshal.ReadInt32(target); GlobalUnlock(m.Value);
                        // Bit 1 in the reported effect marks the files as delivered; a value of
                        // exactly 0 disposes all open streams, and any other value changes
                        // nothing.
                        if ((result & 1) != 0) At(s).owner.Delivered = true;
                        else if (result == 0) At(s).owner.CancelStreams();
                    }
                }
                return 0;
            }
            finally { if (release != 0) ReleaseStgMedium(medium); }
        }
        /// <summary>
        /// Only the get direction (1) is supported; each call returns a new enumerator starting at
        /// the first format.
        /// </summary>
        static int Formats(IntPtr s, uint direction, IntPtr output)
        {
            if (direction != 1) return NotImpl;
            Marshal.WriteIntPtr(output, new Native(At(s).owner, 1, 0).Pointer); return 0;
        }
        /// <summary>
        /// Copies up to count records from the cursor onward; asking for 5 when 2 remain copies 2,
        /// writes 2 to fetched and returns 1 instead of 0.
        /// </summary>
        static int Next(IntPtr s, uint count, IntPtr values, IntPtr fetched)
        {
            var native = At(s); var list = Available(); int done = 0;
            while (done < count && native.position < list.Length) Marshal.StructureToPtr(list[native.position++], IntPtr.Add(values, done++ * Marshal.SizeOf<Format>()), false);
            if (fetched != IntPtr.Zero) Marshal.WriteInt32(fetched, done);
            return done == count ? 0 : 1;
        }
        /// <summary>
        /// Moves the cursor by at most the number of formats left and returns 1 when the request
        /// went past the end.
        /// </summary>
        static int Skip(IntPtr s, uint count)
        {
            var native = At(s); uint left = (uint)Math.Max(0, Available().Length - native.position);
            native.position += (int)Math.Min(count, left); return count <= left ? 0 : 1;
        }
        static int Reset(IntPtr s) { At(s).position = 0; return 0; }
        /// <summary>
        /// Serves both the enumerator and the stream tables. The copy gets the same kind, index and
        /// positions but no opened file, so a cloned stream opens its own source on its first Read.
        /// </summary>
        static int Clone(IntPtr s, IntPtr output)
        {
            var native = At(s);
            lock (native.sync)
            {
                var copy = new Native(native.owner, native.kind, native.index);
                copy.position = native.position; copy.offset = native.offset;
                Marshal.WriteIntPtr(output, copy.Pointer); return 0;
            }
        }
        /// <summary>
        /// Each Read repositions the source to this object's offset first, so clones and seeks stay
        /// independent. It copies in chunks of at most 1 MiB, checks cancellation between chunks,
        /// and updates done after every chunk so a partial count stays visible. It returns 1
        /// instead of 0 when the source ends early.
        /// </summary>
        static int Read(IntPtr s, IntPtr bytes, uint count, IntPtr done)
        {
            try
            {
                if (done != IntPtr.Zero) Marshal.WriteInt32(done, 0);
                var native = At(s); if (native.owner.Cancelled) return unchecked((int)0x800704C7); if (count == 0) return 0; if (bytes == IntPtr.Zero) return unchecked((int)0x80004003);
                lock (native.sync)
                {
                    // The first Read calls Open, which runs the openStream callback and registers
                    // the stream so cancellation can dispose it.
                    if (native.file == null) native.file = native.owner.Open(native.index);
                    native.file.Position = native.offset;
                    byte[] block = new byte[Math.Min(count, 1048576)]; uint total = 0;
                    while (total < count)
                    {
                        if (native.owner.Cancelled) return unchecked((int)0x800704C7);
                        int n = native.file.Read(block, 0, (int)Math.Min(count - total, (uint)block.Length)); if (n == 0) break;
                        Marshal.Copy(block, 0, new IntPtr(bytes.ToInt64() + total), n);
                        native.offset += n; total += (uint)n;
                        if (done != IntPtr.Zero) Marshal.WriteInt32(done, (int)total);
                    }
                    if (done != IntPtr.Zero) Marshal.WriteInt32(done, (int)total);
                    return total == count ? 0 : 1;
                }
            }
            catch (OperationCanceledException) { return unchecked((int)0x800704C7); }
            catch (Exception x) { return Marshal.GetHRForException(x); }
        }
        /// <summary>
        /// Origin 0 is the start, 1 the current offset and 2 the entry size. Seeking past the end
        /// is allowed, but a negative result or an overflow in the checked sum returns the error
        /// code. For example, offset -10 from the end of a 100-byte entry gives 90.
        /// </summary>
        static int SeekTo(IntPtr s, long offset, uint origin, IntPtr position)
        {
            try
            {
                var native = At(s);
                if (origin > 2) return unchecked((int)0x80030001);
                lock (native.sync)
                {
                    long next = checked((origin == 0 ? 0 : origin == 1 ? native.offset : native.owner.Entries[native.index].Size) + offset);
                    if (next < 0) return unchecked((int)0x80030001); native.offset = next; if (position != IntPtr.Zero) Marshal.WriteInt64(position, next); return 0;
                }
            }
            catch { return unchecked((int)0x80030001); }
        }
        /// <summary>
        /// Zeroes the whole record, sized for the pointer width, then writes type 2 right after the
        /// name pointer and the entry size into the 64-bit size field; no name is returned.
        /// </summary>
        static int Stats(IntPtr s, IntPtr stat, uint flags)
        {
            for (int i = 0; i < (IntPtr.Size == 8 ? 80 : 72); i += 4) Marshal.WriteInt32(stat, i, 0);
            Marshal.WriteInt32(stat, IntPtr.Size, 2); Marshal.WriteInt64(stat, IntPtr.Size == 8 ? 16 : 8, At(s).owner.Entries[At(s).index].Size); return 0;
        }
        /// <summary>
        /// Reads chunks of at most 64 KiB from this stream and passes each one to the destination's
        /// Write, taken from slot 4 of its function table. A short write stops the copy with an
        /// error. The finally block reports the same total as both read and written, then frees
        /// both buffers.
        /// </summary>
        static int CopyTo(IntPtr s, IntPtr dest, long size, IntPtr read, IntPtr written)
        {
            if (size < 0) return unchecked((int)0x80070057); long total = 0; IntPtr block = Marshal.AllocHGlobal(65536); IntPtr result = Marshal.AllocHGlobal(4);
            try
            {
                var write = Marshal.GetDelegateForFunctionPointer<StreamIO>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(dest), 4 * IntPtr.Size));
                while (total < size)
                {
                    int hr = Read(s, block, (uint)Math.Min(65536, size - total), result); if (hr < 0) return hr;
                    int n = Marshal.ReadInt32(result); if (n == 0) break;
                    hr = write(dest, block, (uint)n, result); if (hr < 0) return hr;
                    if (Marshal.ReadInt32(result) != n) return unchecked((int)0x80030070);
                    total += n;
                }
                return total == size ? 0 : 1;
            }
            finally
            {
                if (read != IntPtr.Zero) Marshal.WriteInt64(read, total); if (written != IntPtr.Zero) Marshal.WriteInt64(written, total);
                Marshal.FreeHGlobal(block); Marshal.FreeHGlobal(result);
            }
        }

        /// <summary>
        /// Each table lists its methods in interface slot order; the unsupported slots return fixed
        /// error codes, and Commit on the stream table always succeeds.
        /// </summary>
        static Native()
        {
            DataTable = Table(new Query(QI), new One(Add), new One(Free), new Three(Get), new Three((s, a, b) => NotImpl), new Two(Check), new Three((s, a, b) => NotImpl), new Four(Set), new EnumFormats(Formats), new Advise((s, a, f, b, c) => unchecked((int)0x80040003)), new WithInt((s, a) => NotImpl), new Two((s, a) => NotImpl));
            AsyncTable = Table(new Query(QI), new One(Add), new One(Free), new WithInt(SetAsync), new Two(GetAsync), new Two(StartOperation), new Two(InOperation), new OperationEnd(EndOperation));
            EnumTable = Table(new Query(QI), new One(Add), new One(Free), new EnumNext(Next), new WithInt(Skip), new One(Reset), new Two(Clone));
            StreamTable = Table(new Query(QI), new One(Add), new One(Free), new StreamIO(Read), new StreamIO((s, a, c, d) => unchecked((int)0x80030005)), new Seek(SeekTo), new Size((s, a) => NotImpl), new Copy(CopyTo), new WithInt((s, a) => 0), new One(s => NotImpl), new Region((s, a, b, c) => NotImpl), new Region((s, a, b, c) => NotImpl), new Stat(Stats), new Two(Clone));
        }
    }

        /// <summary>
        /// Source streams opened so far, guarded by locking the set itself; CancelStreams disposes
        /// them without removing them, and CloseStream removes each one when its stream object is
        /// finally released.
        /// </summary>
        readonly HashSet<Stream> streams = new HashSet<Stream>();
        /// <summary>
        /// Guards data and clipboardOwner, which the clipboard thread writes and IsCurrent reads
        /// from other threads.
        /// </summary>
        readonly object lifecycle = new object();
        /// <summary>
        /// Set exactly once by the clipboard thread, either after the data object is on the
        /// clipboard or when startup failed, so Publish can stop waiting.
        /// </summary>
        readonly ManualResetEvent started = new ManualResetEvent(false);
        readonly Func<int, Stream> openStream;
        bool asyncMode;
        /// <summary>
        /// operations counts started async operations and activeStreams counts live stream objects;
        /// both are changed only through Interlocked.
        /// </summary>
        int operations, activeStreams;
        [DllImport("ole32.dll")]
        static extern int CoCreateFreeThreadedMarshaler(IntPtr outer, out IntPtr marshaler);
        [DllImport("ole32.dll")]
        static extern int OleInitialize(IntPtr p);
        [DllImport("ole32.dll")] static extern void OleUninitialize();
        [DllImport("ole32.dll")] static extern int OleSetClipboard(IntPtr p);
        [DllImport("ole32.dll")] static extern int OleGetClipboard(out IntPtr p);
        [DllImport("ole32.dll")] static extern int OleIsCurrentClipboard(IntPtr p);
        [DllImport("ole32.dll")] static extern void ReleaseStgMedium(IntPtr p);
        [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClipboardFormat(string name);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(uint flags, UIntPtr size);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr p);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr p);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr p);

        public readonly Entry[] Entries;
        public int ActiveStreams { get { return Volatile.Read(ref activeStreams); } }
        /// <summary>
        /// Requested becomes true when a paste target first opens a file, Delivered when a
        /// completed paste is reported, and Cancelled stops new reads and streams.
        /// </summary>
        public volatile bool Requested, Cancelled, Delivered;
        public Action<bool> OperationChanged;
        public uint Sequence { get; private set; }
        Thread thread;
        Control dispatcher;
        Native data;
        IntPtr clipboardOwner;
        Exception startupError;

        /// <summary>
        /// Parse runs first, so a bad manifest throws before any clipboard work starts.
        /// </summary>
        public ClipboardFiles(string manifest, Func<int, Stream> openStream)
        {
            if (openStream == null) throw new ArgumentNullException("openStream");
            Entries = Parse(manifest); this.openStream = openStream;
        }

        public bool IsCurrent
        {
            get
            {
                // True only while the data object exists, an owner window was recorded and that
                // window still owns the clipboard.
                lock (lifecycle) return data != null && clipboardOwner != IntPtr.Zero && GetClipboardOwner() == clipboardOwner;
            }
        }
        public bool InOperation { get { return Volatile.Read(ref operations) > 0; } }

        /// <summary>
        /// Each non-empty line is kind (D or F), size, base64 UTF-8 path and an optional
        /// modification time in ticks, separated by tabs. A path such as docs/a.txt becomes
        /// docs\a.txt and must be relative and under 260 characters. Every bad line throws an
        /// IOException, so one bad line rejects the whole manifest.
        /// </summary>
        public static Entry[] Parse(string manifest)
        {
            var list = new List<Entry>(); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (string line in manifest.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.TrimEnd('\r').Split('\t'); long size, modified = 0;
                if ((fields.Length != 3 && fields.Length != 4) || (fields[0] != "D" && fields[0] != "F") || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 0) throw new IOException("Ungültige Dateiliste.");
                if (fields.Length == 4 && (!long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out modified) || modified < 0 || modified > DateTime.MaxValue.Ticks)) throw new IOException("Ungültiges Dateidatum.");
                if (modified > 0 && modified < new DateTime(1601, 1, 1).Ticks) throw new IOException("Ungültiges Dateidatum.");
                string path = Encoding.UTF8.GetString(Convert.FromBase64String(fields[2])).Replace('/', '\\');
                if (path.Length == 0 || path.Length >= 260 || Path.IsPathRooted(path)) throw new IOException("Ungültiger oder zu langer Dateipfad.");
                foreach (string part in path.Split('\\'))
                {
                    // Device names are checked on the part before the first dot, so both con and
                    // con.txt are rejected, as are COM1 through COM9 and LPT1 through LPT9.
                    string stem = part.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
                    if (part.Length == 0 || part == "." || part == ".." || part.TrimEnd(' ', '.') != part || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || Regex.IsMatch(stem, "^(COM|LPT)[1-9¹²³]$")) throw new IOException("Ungültiger Dateiname.");
                }
                // Paths are unique ignoring case, at most 5000 entries are accepted, and
                // directories must declare size 0.
                if (!paths.Add(path) || list.Count >= 5000 || (fields[0] == "D" && size != 0)) throw new IOException("Ungültige Dateiliste.");
                // The checked sum throws on overflow, and a total above 107374182400 bytes is
                // rejected before any entry past that point is added.
                total = checked(total + size); if (total > 107374182400L) throw new IOException("Dateiauswahl größer als 100 GB.");
                list.Add(new Entry { Path = path, Size = size, Modified = modified, Directory = fields[0] == "D" });
            }
            if (list.Count == 0) throw new IOException("Leere Dateiauswahl.");
            return list.ToArray();
        }

        /// <summary>
        /// Returns once the clipboard thread has published the data object or failed. stillCurrent
        /// is polled before each attempt so a caller can abandon publishing; if nothing is
        /// signalled within 5 seconds, Cancelled is set and an IOException is thrown.
        /// </summary>
        public void Publish(Func<bool> stillCurrent = null)
        {
            thread = new Thread(() =>
            {
                bool ole = false; Native published = null;
                try
                {
                    Marshal.ThrowExceptionForHR(OleInitialize(IntPtr.Zero)); ole = true;
                    // The hidden control gives Dispose and Withdraw a way to run code on this
                    // thread through BeginInvoke.
                    dispatcher = new Control(); dispatcher.CreateControl();
                    if (Cancelled) throw new OperationCanceledException();
                    // The constructor reference on data belongs to this thread and is released in
                    // the finally block.
                    lock (lifecycle) data = new Native(this, 0, 0);
                    int hr = 0;
                    // OleSetClipboard is tried up to 30 times with 40 ms pauses, about 1.2 seconds
                    // in all, and cancellation or a false stillCurrent aborts between tries.
                    for (int i = 0; i < 30; i++)
                    {
                        if (Cancelled || (stillCurrent != null && !stillCurrent())) throw new OperationCanceledException();
                        hr = OleSetClipboard(data.Pointer); if (hr >= 0) break; Thread.Sleep(40);
                    }
                    Marshal.ThrowExceptionForHR(hr);
                    IntPtr owner = GetClipboardOwner();
                    // The owner window is recorded only when it belongs to this thread, so
                    // IsCurrent stays false when another window took the clipboard meanwhile.
                    bool process = GetWindowThreadProcessId(owner, out _) == GetCurrentThreadId();
                    lock (lifecycle) clipboardOwner = process ? owner : IntPtr.Zero;
                    Sequence = GetClipboardSequenceNumber(); started.Set();
                    // The message loop must run for the clipboard callbacks to be served on this
                    // STA thread; it ends when Dispose posts ExitThread.
                    if (!Cancelled) Application.Run();
                }
                catch (Exception x) { startupError = x; started.Set(); }
                finally
                {
                    // Detaches the data object under the lock so IsCurrent turns false before the
                    // clipboard is cleared and the reference released.
                    lock (lifecycle) { published = data; data = null; clipboardOwner = IntPtr.Zero; }
                    // The clipboard is emptied only when it still holds this data object, so
                    // content another program placed later is left untouched.
                    if (published != null) { if (OleIsCurrentClipboard(published.Pointer) == 0) OleSetClipboard(IntPtr.Zero); published.Release(); }
                    if (dispatcher != null) dispatcher.Dispose();
                    if (ole) OleUninitialize();
                }
            });
            thread.IsBackground = true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
            if (!started.WaitOne(5000)) { Cancelled = true; throw new IOException("Dateizwischenablage antwortet nicht."); }
            if (startupError != null) throw new IOException("Dateizwischenablage konnte nicht bereitgestellt werden.", startupError);
        }

        /// <summary>
        /// Cancels first so open reads stop and no new streams start, then asks the clipboard
        /// thread to leave its message loop, whose finally block withdraws and releases the data
        /// object. The exception is caught when the control's handle is already gone.
        /// </summary>
        public void Dispose()
        {
            Cancelled = true; CancelStreams();
            try { if (dispatcher != null && dispatcher.IsHandleCreated) dispatcher.BeginInvoke((Action)Application.ExitThread); }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Clears the clipboard on the clipboard thread, and only while this object is still
        /// current; Publish keeps running until Dispose.
        /// </summary>
        public void Withdraw()
        {
            try { if (dispatcher != null && dispatcher.IsHandleCreated) dispatcher.BeginInvoke((Action)delegate { if (IsCurrent) OleSetClipboard(IntPtr.Zero); }); }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Called only from Read under the stream object's lock, and it marks the files as
        /// requested before the callback runs.
        /// </summary>
        Stream Open(int index)
        {
            if (Cancelled) throw new OperationCanceledException();
            Requested = true;
            Stream stream = openStream(index);
            // Cancellation is checked again under the lock that CancelStreams also takes, so a
            // stream opened during cancellation is disposed here instead of being left open.
            lock (streams) { if (Cancelled) { stream.Dispose(); throw new OperationCanceledException(); } streams.Add(stream); }
            return stream;
        }
        /// <summary>
        /// Called when a stream object is finally released; it forgets the source stream and
        /// disposes it.
        /// </summary>
        void CloseStream(Stream stream)
        {
            if (stream == null) return;
            lock (streams) streams.Remove(stream);
            stream.Dispose();
        }
        void CancelStreams()
        {
            Stream[] active;
            // Takes a snapshot under the lock and disposes outside it, so slow Dispose calls do
            // not block Open or CloseStream; errors from Dispose are ignored.
            lock (streams) { active = new Stream[streams.Count]; streams.CopyTo(active); }
            foreach (Stream stream in active) { try { stream.Dispose(); } catch { } }
        }
    }
}
