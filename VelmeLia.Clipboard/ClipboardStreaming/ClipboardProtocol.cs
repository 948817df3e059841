/*
 * Implements a framed message protocol that shares clipboard text and file selections between two
 * peers over a caller-supplied send delegate. Each frame is a type byte followed by BinaryWriter
 * fields, and frames are capped at MaxFrame. The publishing side turns selected paths into a
 * manifest and stores the offer under gate. It answers incoming Read frames by opening the file
 * lazily, checking that it still matches the manifest, and returning the block as Data chunks. The
 * requesting side's Request registers a PendingRead that Receive fills from those chunks, or fails
 * on an Error frame. Dispose cancels lifetime, cancels pending reads and closes source files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace VelmeLia.ClipboardStreaming
{
    public sealed class ClipboardProtocol : IDisposable
    {
        /// <summary>
        /// Largest count a Read may ask for, and also the FileStream buffer size. Serve splits a
        /// block into chunks of up to 32768 bytes, so a full 262144-byte block goes out as 8 Data
        /// frames.
        /// </summary>
        public const int BlockSize=256*1024;
        /// <summary>
        /// Bounds both frames built by Frame and frames accepted by Receive. Enumerate stops 64
        /// bytes short of it so the manifest still fits inside an Offer frame.
        /// </summary>
        public const int MaxFrame=2*1024*1024;
        /// <summary>
        /// Frame type tags, written as the first byte of every frame. Receive dispatches on this
        /// byte and rejects any other value.
        /// </summary>
        const byte Offer=1,Clear=2,Read=3,Data=4,Error=5,Close=6,LockOffer=7,UnlockOffer=8,Text=9,Preparing=10;
        readonly Func<byte[],Task> send;
        readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        readonly object gate=new object();
        /// <summary>
        /// Offers are keyed by their own id. Sources are open file readers keyed by the stream id
        /// the requesting peer chose. Both dictionaries are guarded by gate.
        /// </summary>
        readonly Dictionary<Guid,SourceOffer> offers=new Dictionary<Guid,SourceOffer>();
        readonly Dictionary<Guid,SourceStream> sources=new Dictionary<Guid,SourceStream>();
        /// <summary>
        /// Together with closedOrder, remembers the last 1024 closed stream ids in arrival order. A
        /// Read that arrives after its Close is refused instead of reopening the file.
        /// </summary>
        readonly HashSet<Guid> closedStreams=new HashSet<Guid>();
        readonly Queue<Guid> closedOrder=new Queue<Guid>();
        /// <summary>
        /// Reads this side has issued, keyed by request ids taken from nextRequest. Request caps
        /// this at 32 entries.
        /// </summary>
        readonly Dictionary<long,PendingRead> pending=new Dictionary<long,PendingRead>();
        /// <summary>
        /// incomingReads counts Serve tasks in flight, up to 32. remoteStreams counts streams
        /// handed out by OpenRemote, up to 8.
        /// </summary>
        long nextRequest;int incomingReads,remoteStreams;
        /// <summary>
        /// The offer this side published last. PruneOffers never removes it, and ClearAsync and
        /// SendTextAsync reset it to Guid.Empty.
        /// </summary>
        Guid currentSource;
        public Action<Guid,string> Offered;public Action Cleared;public Action<string> TextReceived,Diagnostic;public Action PreparingFiles;
        public long SentContentBytes,ReceivedContentBytes;
        public ClipboardProtocol(Func<byte[],Task> send){if(send==null)throw new ArgumentNullException("send");this.send=send;}
        /// <summary>
        /// The size check runs after the whole frame is built, so an oversized frame throws before
        /// anything reaches the send delegate. Strings are written with a length prefix and UTF-8
        /// encoding.
        /// </summary>
        static byte[] Frame(byte type,Action<BinaryWriter> write)
        {
            using(MemoryStream stream=new MemoryStream())
            using(BinaryWriter writer=new BinaryWriter(stream,Encoding.UTF8))
            {
                writer.Write(type);if(write!=null)write(writer);writer.Flush();
                if(stream.Length>MaxFrame)throw new IOException("Dateiliste zu groß.");
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Checking lifetime first means any send after Dispose throws OperationCanceledException
        /// instead of calling the delegate.
        /// </summary>
        Task Send(byte type,Action<BinaryWriter> write){lifetime.Token.ThrowIfCancellationRequested();return send(Frame(type,write));}
        /// <summary>
        /// ReadBytes returns a shorter array at end of stream rather than throwing, so the length
        /// check turns a truncated id into EndOfStreamException.
        /// </summary>
        static Guid GuidFrom(BinaryReader reader){byte[] data=reader.ReadBytes(16);if(data.Length!=16)throw new EndOfStreamException();return new Guid(data);}
        /// <summary>
        /// Every byte of the frame must have been consumed. Trailing data makes the frame invalid.
        /// </summary>
        static void End(BinaryReader reader){if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new IOException("Ungültige Dateinachricht.");}
        [DllImport("mpr.dll",CharSet=CharSet.Unicode)]static extern int WNetGetConnection(string localName,StringBuilder remoteName,ref int length);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern uint GetFinalPathNameByHandle(IntPtr handle,StringBuilder path,uint size,uint flags);
        sealed class SourceEntry{internal string FullPath;internal long Length;internal long Modified;internal bool Directory;}
        /// <summary>
        /// Locks counts LockOffer frames minus UnlockOffer frames from the peer. Created feeds the
        /// ten-minute expiry in PruneOffers.
        /// </summary>
        sealed class SourceOffer{internal Guid Id;internal string Manifest;internal SourceEntry[] Entries;internal int Locks;internal DateTime Created=DateTime.UtcNow;}
        sealed class SourceStream:IDisposable
        {
            internal Guid Offer;internal int Index;internal FileStream File;internal readonly object Gate=new object();
            internal readonly CancellationTokenSource Lifetime=new CancellationTokenSource();
            /// <summary>
            /// Lifetime is cancelled first so that Serve's checks stop further reads. The file is
            /// then closed on a thread-pool task because it needs Gate, which an in-progress read
            /// may hold, so the caller does not block.
            /// </summary>
            public void Dispose(){Lifetime.Cancel();Task.Run(delegate{lock(Gate){if(File!=null)File.Dispose();File=null;}});}
        }
        /// <summary>
        /// Bytes is allocated on the first Data chunk, and Received is the next offset expected.
        /// Continuations run asynchronously so that completing the read from Receive does not run
        /// the awaiting code inline.
        /// </summary>
        sealed class PendingRead{internal int Length;internal Guid Stream;internal byte[] Bytes;internal int Received;internal readonly TaskCompletionSource<byte[]> Completion=new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);}
        /// <summary>
        /// stillCurrent is polled for every entry, so enumeration throws OperationCanceledException
        /// if it turns false. If it turns false only after parsing, the method returns without
        /// registering or sending the offer.
        /// </summary>
        public async Task PublishAsync(string[] paths,Func<bool> stillCurrent)
        {
            SourceOffer offer=new SourceOffer{Id=Guid.NewGuid()};var entries=new List<SourceEntry>();StringBuilder manifest=new StringBuilder();
            foreach(string path in paths)
            {
                string full=ResolveMappedSource(Path.GetFullPath(path)).TrimEnd(Path.DirectorySeparatorChar);
                Enumerate(full,Path.GetFileName(full),entries,manifest,stillCurrent);
            }
            // Re-run the destination parser before any state becomes externally visible.
            ClipboardFiles.Parse(manifest.ToString());if(!stillCurrent())return;offer.Manifest=manifest.ToString();offer.Entries=entries.ToArray();
            // Pruning runs before the count check so stale offers free room. The check leaves at
            // most 16 offers stored.
            lock(gate){PruneOffers();if(offers.Count>=16)throw new IOException("Zu viele aktive Dateiauswahlen.");offers.Add(offer.Id,offer);currentSource=offer.Id;}
            await Send(Offer,delegate(BinaryWriter w){w.Write(offer.Id.ToByteArray());w.Write(offer.Manifest);}).ConfigureAwait(false);
        }
        /// <summary>
        /// Walks depth-first and adds one entry per file or directory. An entry's position in the
        /// list is the index the peer later passes in Read. Each entry becomes one manifest line: D
        /// or F, length, Base64 UTF-8 relative path and last-write ticks. For example, a 10-byte
        /// file gives "F\t10\t&lt;base64&gt;\t&lt;ticks&gt;\n"; directories record 0 for both
        /// length and ticks.
        /// </summary>
        static void Enumerate(string full,string relative,List<SourceEntry> entries,StringBuilder manifest,Func<bool> current)
        {
            // These limits are checked before each entry is added, so the list stops at 5000
            // entries and relative paths stay under 260 characters.
            if(!current())throw new OperationCanceledException();if(entries.Count>=5000||relative.Length>=260)throw new IOException("Dateiauswahl zu groß oder Pfad zu lang.");
            ValidateSourcePath(full);
            bool directory=(File.GetAttributes(full)&FileAttributes.Directory)!=0;FileInfo file=directory?null:new FileInfo(full);
            SourceEntry entry=new SourceEntry{FullPath=full,Directory=directory,Length=directory?0:file.Length,Modified=directory?0:file.LastWriteTimeUtc.Ticks};entries.Add(entry);
            manifest.Append(directory?"D\t":"F\t")
                    .Append(entry.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(relative))).Append('\t')
                    .Append(entry.Modified.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            // The 64 bytes left over cover the type byte, the 16-byte id and the string length
            // prefix of the Offer frame.
            if(manifest.Length>MaxFrame-64)throw new IOException("Dateiliste zu groß.");
            if(directory)foreach(string child in Directory.EnumerateFileSystemEntries(full))Enumerate(child,Path.Combine(relative,Path.GetFileName(child)),entries,manifest,current);
        }
        /// <summary>
        /// Only absolute drive-letter paths on a network drive are rewritten to their UNC share, so
        /// FullPath takes the form Serve later compares against the handle's final path. For
        /// example, "Z:\docs\a.txt" with Z: mapped to "\\srv\share" becomes
        /// "\\srv\share\docs\a.txt".
        /// </summary>
        static string ResolveMappedSource(string full)
        {
            if(full.Length<3||full[1]!=':'||full[2]!='\\')return full;
            if(new DriveInfo(full.Substring(0,3)).DriveType!=DriveType.Network)return full;
            int length=512;StringBuilder remote=new StringBuilder(length);int error=WNetGetConnection(full.Substring(0,2),remote,ref length);
            // Retries once with a larger buffer when the call reports a needed length beyond the
            // current capacity, capped at 32768.
            if(error==234&&length>remote.Capacity&&length<=32768){remote=new StringBuilder(length);error=WNetGetConnection(full.Substring(0,2),remote,ref length);}
            if(error!=0)throw new IOException("Laufwerkszuordnung konnte nicht aufgelöst werden.",new System.ComponentModel.Win32Exception(error));
            // Only results starting with two backslashes are accepted, and device-namespace
            // prefixes are rejected.
            string unc=remote.ToString();if(!unc.StartsWith("\\\\",StringComparison.Ordinal)||unc.StartsWith("\\\\?\\",StringComparison.Ordinal)||unc.StartsWith("\\\\.\\",StringComparison.Ordinal))throw new IOException("Ungültige Netzlaufwerkszuordnung.");
            return Path.GetFullPath(unc.TrimEnd('\\')+"\\"+full.Substring(3));
        }
        /// <summary>
        /// Walks from the path up through each parent until GetDirectoryName returns null at the
        /// root, throwing on any reparse point. It runs at publish time and again before Serve
        /// opens a file.
        /// </summary>
        static void ValidateSourcePath(string full){for(string part=full;!string.IsNullOrEmpty(part);part=Path.GetDirectoryName(part)){if((File.GetAttributes(part)&FileAttributes.ReparsePoint)!=0)throw new IOException("Dateiverknüpfungen werden nicht übertragen.");}}
        /// <summary>
        /// Must be called under gate. An offer can be removed only if it is not current, has no
        /// locks and has no open stream. Such offers go once they are older than ten minutes, or
        /// straight away while the table holds 16.
        /// </summary>
        void PruneOffers()
        {
            HashSet<Guid> active=new HashSet<Guid>();foreach(SourceStream stream in sources.Values)active.Add(stream.Offer);
            List<Guid> stale=new List<Guid>();foreach(KeyValuePair<Guid,SourceOffer> pair in offers)if(pair.Key!=currentSource&&pair.Value.Locks==0&&!active.Contains(pair.Key)&&(offers.Count>=16||DateTime.UtcNow-pair.Value.Created>TimeSpan.FromMinutes(10)))stale.Add(pair.Key);
            foreach(Guid id in stale)offers.Remove(id);
        }
        public Task ClearAsync(){lock(gate)currentSource=Guid.Empty;return Send(Clear,null);}
        public Task PreparingAsync(){return Send(Preparing,null);}
        /// <summary>
        /// Asks the peer to add or remove a lock on one of its offers, keeping that offer from
        /// being pruned there. The peer rejects unknown ids, more than 16 locks, and releases with
        /// no lock held.
        /// </summary>
        public Task RetainAsync(Guid id){return Send(LockOffer,delegate(BinaryWriter w){w.Write(id.ToByteArray());});}
        public Task ReleaseAsync(Guid id){return Send(UnlockOffer,delegate(BinaryWriter w){w.Write(id.ToByteArray());});}
        public Task SendTextAsync(string value)
        {
            // This 1 MB limit on UTF-8 bytes is the same limit Receive enforces.
            if(Encoding.UTF8.GetByteCount(value)>1048576)throw new IOException("Zwischenablagetext ist größer als 1 MB.");
            lock(gate)currentSource=Guid.Empty;return Send(Text,delegate(BinaryWriter w){w.Write(value);});
        }
        /// <summary>
        /// Parses one frame synchronously and throws IOException on anything malformed. Read frames
        /// are handed to a background task so disk I/O never blocks the caller.
        /// </summary>
        public void Receive(byte[] frame)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            if(frame==null||frame.Length==0||frame.Length>MaxFrame)throw new IOException("Ungültige Dateinachricht.");
            using(MemoryStream stream=new MemoryStream(frame,false))using(BinaryReader r=new BinaryReader(stream,Encoding.UTF8))
            {
                byte type=r.ReadByte();
                if(type==Offer)
                {
                    // The manifest is parsed before Offered is raised, so a malformed manifest
                    // throws instead of reaching the handler.
                    Guid id=GuidFrom(r);string text=r.ReadString();End(r);if(id==Guid.Empty)throw new IOException("Ungültige Dateiauswahl.");ClipboardFiles.Parse(text);if(Offered!=null)Offered(id,text);
                }
                else if(type==Clear){End(r);if(Cleared!=null)Cleared();}
                else if(type==Preparing){End(r);if(PreparingFiles!=null)PreparingFiles();}
                else if(type==Text)
                {
                    string value=r.ReadString();End(r);if(Encoding.UTF8.GetByteCount(value)>1048576)throw new IOException("Zwischenablagetext ist zu groß.");if(TextReceived!=null)TextReceived(value);
                }
                else if(type==LockOffer||type==UnlockOffer)
                {
                    // An unknown id here means the offer was pruned or cleared on this side.
                    Guid id=GuidFrom(r);End(r);lock(gate){SourceOffer offer;if(!offers.TryGetValue(id,out offer))throw new IOException("Dateiauswahl ist abgelaufen.");
                    if(type==LockOffer){if(offer.Locks>=16)throw new IOException("Zu viele Dateivorgänge.");offer.Locks++;}
                    else if(offer.Locks>0)offer.Locks--;else throw new IOException("Ungültige Freigabe.");}
                }
                else if(type==Data||type==Error)
                {
                    // Request removes its entry on timeout or cancellation, so late Data or Error
                    // frames for that id are dropped here.
                    long id=r.ReadInt64();PendingRead read;lock(gate)if(!pending.TryGetValue(id,out read))return;
                    if(type==Error){string message=r.ReadString();End(r);lock(gate)pending.Remove(id);read.Completion.TrySetException(new IOException(message));return;}
                    int length=r.ReadInt32(),offset=r.ReadInt32(),count=r.ReadInt32();
                    // Chunks must arrive in order: the offset must equal Received, the length must
                    // match the request, and the payload must be exactly count bytes. For example,
                    // a 70000-byte read arrives as 32768 bytes at 0, 32768 at 32768, then 4464 at
                    // 65536. On a mismatch the read is failed and Receive throws.
                    if(length!=read.Length||offset!=read.Received||count<1||count>32768||count>length-offset||frame.Length-stream.Position!=count){read.Completion.TrySetException(new IOException("Unvollständiger Dateiblock."));throw new IOException("Ungültiger Dateiblock.");}
                    if(read.Bytes==null)read.Bytes=new byte[length];byte[] part=r.ReadBytes(count);Buffer.BlockCopy(part,0,read.Bytes,offset,count);read.Received+=count;Interlocked.Add(ref ReceivedContentBytes,count);
                    if(read.Received==length){lock(gate)pending.Remove(id);read.Completion.TrySetResult(read.Bytes);}
                }
                else if(type==Close)
                {
                    // The id is recorded even if no stream was ever opened, so a Read that arrives
                    // later is refused. The oldest ids are forgotten beyond 1024.
                    Guid id=GuidFrom(r);End(r);SourceStream closed=null;lock(gate){if(sources.TryGetValue(id,out closed))sources.Remove(id);if(closedStreams.Add(id))closedOrder.Enqueue(id);while(closedOrder.Count>1024)closedStreams.Remove(closedOrder.Dequeue());}
                    if(closed!=null)closed.Dispose();
                }
                else if(type==Read)
                {
                    // Field order must match what Request writes: offer, stream, request id,
                    // index, offset, count.
                    Guid offerId=GuidFrom(r),streamId=GuidFrom(r);long requestId=r.ReadInt64();int index=r.ReadInt32();long offset=r.ReadInt64();int count=r.ReadInt32();End(r);
                    if(requestId<=0||streamId==Guid.Empty||count<1||count>BlockSize||offset<0)throw new IOException("Ungültige Dateianforderung.");
                    // Incrementing first and undoing on overflow keeps the count exact without
                    // taking a lock.
                    if(Interlocked.Increment(ref incomingReads)>32){Interlocked.Decrement(ref incomingReads);throw new IOException("Zu viele Dateianforderungen.");}
                    Task.Run(async delegate
                    {
                        try{await Serve(offerId,streamId,requestId,index,offset,count).ConfigureAwait(false);}
                        catch(Exception ex){if(!lifetime.IsCancellationRequested&&Diagnostic!=null)Diagnostic(ex.Message);}
                        finally{Interlocked.Decrement(ref incomingReads);}
                    });
                }
                else throw new IOException("Unbekannte Dateinachricht.");
            }
        }
        /// <summary>
        /// Validates the request under gate, reads the file under the stream's Gate, and sends only
        /// after both locks are released. Any failure becomes an Error frame with a generic
        /// message, except after Dispose.
        /// </summary>
        async Task Serve(Guid offerId,Guid streamId,long requestId,int index,long offset,int count)
        {
            string failure=null;
            try
            {
                byte[] data;SourceStream source;SourceEntry entry;lock(gate)
                {
                    if(closedStreams.Contains(streamId)||lifetime.IsCancellationRequested)throw new OperationCanceledException();
                    SourceOffer offer;if(!offers.TryGetValue(offerId,out offer)||index<0||index>=offer.Entries.Length)throw new IOException("Dateiauswahl ist nicht mehr verfügbar.");
                    entry=offer.Entries[index];if(entry.Directory||offset>entry.Length||count>entry.Length-offset)throw new IOException("Ungültiger Dateibereich.");
                    // A stream is created on the first Read that names it, with at most 8 open at
                    // a time. From then on it is bound to one offer and entry.
                    if(!sources.TryGetValue(streamId,out source)){if(sources.Count>=8)throw new IOException("Zu viele gleichzeitige Dateiübertragungen.");source=new SourceStream{Offer=offerId,Index=index};sources.Add(streamId,source);}
                    if(source.Offer!=offerId||source.Index!=index)throw new IOException("Dateiübertragung stimmt nicht mit der Auswahl überein.");
                }
                data=new byte[count];
                lock(source.Gate)
                {
                    lifetime.Token.ThrowIfCancellationRequested();source.Lifetime.Token.ThrowIfCancellationRequested();
                    if(source.File==null)
                    {
                        ValidateSourcePath(entry.FullPath);FileStream file=new FileStream(
                            entry.FullPath,FileMode.Open,FileAccess.Read,FileShare.Read,BlockSize,FileOptions.RandomAccess);
                        try
                        {
                            // Compares the handle's final path with FullPath after stripping the
                            // \\?\ or \\?\UNC\ prefix, ignoring case. For example,
                            // "\\?\UNC\srv\share\a.txt" becomes "\\srv\share\a.txt". Length and
                            // last-write time must also still match the manifest.
                            StringBuilder path=new StringBuilder(32768);uint n=GetFinalPathNameByHandle(file.SafeFileHandle.DangerousGetHandle(),path,(uint)path.Capacity,0);
                            string final=path.ToString();if(final.StartsWith("\\\\?\\UNC\\",StringComparison.OrdinalIgnoreCase))final="\\\\"+final.Substring(8);else if(final.StartsWith("\\\\?\\",StringComparison.Ordinal))final=final.Substring(4);
                            if(n==0||n>=(uint)path.Capacity||!string.Equals(final,entry.FullPath,StringComparison.OrdinalIgnoreCase)||file.Length!=entry.Length||File.GetLastWriteTimeUtc(entry.FullPath).Ticks!=entry.Modified)throw new IOException("Quelldatei wurde inzwischen geändert. Bitte erneut kopieren.");
                            // Checked again before storing the file, because the stream may have
                            // been closed while it was being opened.
                            source.Lifetime.Token.ThrowIfCancellationRequested();
                            source.File=file;
                        }
                        catch{file.Dispose();throw;}
                    }
                    // Read may return fewer bytes than asked, hence the loop. A return of zero
                    // means the file is now shorter than expected.
                    source.File.Position=offset;int total=0;while(total<count){int read=source.File.Read(data,total,count-total);if(read==0)throw new EndOfStreamException();total+=read;}
                }
                for(int start=0;start<count;start+=32768)
                {
                    int take=Math.Min(32768,count-start);
                    source.Lifetime.Token.ThrowIfCancellationRequested();
                    await Send(Data,delegate(BinaryWriter w){w.Write(requestId);w.Write(count);w.Write(start);w.Write(take);w.Write(data,start,take);}).ConfigureAwait(false);
                }
                Interlocked.Add(ref SentContentBytes,count);
            }
            catch(Exception ex)
            {
                // After Dispose, Send would throw, so the failure is not reported.
                if(lifetime.IsCancellationRequested)return;
                failure=ex is OperationCanceledException?"Dateiübertragung abgebrochen.":"Quelldatei ist nicht verfügbar oder wurde geändert. Bitte erneut kopieren.";
            }
            if(failure!=null)await Send(Error,delegate(BinaryWriter w){w.Write(requestId);w.Write(failure);}).ConfigureAwait(false);
        }
        /// <summary>
        /// Registers the pending read before sending, so a fast reply cannot miss it. A token
        /// linked to the caller and lifetime, with a 180-second timeout, cancels the completion.
        /// The finally block removes the entry in every case.
        /// </summary>
        internal async Task<byte[]> Request(Guid offer,Guid stream,int index,long offset,int length,CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();lifetime.Token.ThrowIfCancellationRequested();long id=Interlocked.Increment(ref nextRequest);
            PendingRead read=new PendingRead{Length=length,Stream=stream};lock(gate){if(pending.Count>=32)throw new IOException("Zu viele Dateianforderungen.");pending.Add(id,read);}
            using(CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,lifetime.Token))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(180));using(linked.Token.Register(delegate{read.Completion.TrySetCanceled();}))
                {
                try
                {
                    await Send(Read,delegate(BinaryWriter w)
                    {
                        w.Write(offer.ToByteArray());w.Write(stream.ToByteArray());w.Write(id);w.Write(index);w.Write(offset);w.Write(length);
                    }).ConfigureAwait(false);
                    return await read.Completion.Task.ConfigureAwait(false);
                }
                finally{lock(gate)pending.Remove(id);}
                }
            }
        }
        public Stream OpenRemote(Guid offer,int index,long length)
        {
            lifetime.Token.ThrowIfCancellationRequested();if(index<0||length<0)throw new ArgumentOutOfRangeException();
            // Incremented here and decremented in CloseRemote. The count is checked first and
            // undone when it exceeds 8.
            if(Interlocked.Increment(ref remoteStreams)>8){Interlocked.Decrement(ref remoteStreams);throw new IOException("Zu viele gleichzeitige Dateiübertragungen.");}
            return new RemoteRangeStream(this,offer,index,length);
        }
        internal void CloseRemote(Guid id)
        {
            Interlocked.Decrement(ref remoteStreams);
            try
            {
                // Close is sent without waiting. The fault-only continuation reads the exception
                // so it is observed. Send can still throw OperationCanceledException if Dispose
                // runs concurrently.
                if(!lifetime.IsCancellationRequested){var close=Send(Close,delegate(BinaryWriter w){w.Write(id.ToByteArray());});close.ContinueWith(delegate(Task t){var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
            }
            catch(OperationCanceledException){}
        }
        public void Dispose()
        {
            // A second call returns here. Cancelling lifetime first makes later sends, receives
            // and serves stop.
            if(lifetime.IsCancellationRequested)return;
            lifetime.Cancel();
            SourceStream[] closing;lock(gate){foreach(PendingRead read in pending.Values)read.Completion.TrySetCanceled();pending.Clear();closing=new SourceStream[sources.Count];sources.Values.CopyTo(closing,0);sources.Clear();offers.Clear();}
            foreach(SourceStream stream in closing)stream.Dispose();
        }
    }
}
