// Stand-in for System.Formats.Tar, which net48 lacks: the writer, reader and entries that the backup
// export and restore call, handing on to SharpZipLib's tar streams. Work runs off the caller's thread,
// since the streams underneath are pipes fed by the caller's own continuations.
using System.Text;
using SharpTarEntry = ICSharpCode.SharpZipLib.Tar.TarEntry;
using SharpTarInputStream = ICSharpCode.SharpZipLib.Tar.TarInputStream;
using SharpTarOutputStream = ICSharpCode.SharpZipLib.Tar.TarOutputStream;

namespace System.Formats.Tar;

internal enum TarEntryFormat
{
    Pax,
}

internal enum TarEntryType : byte
{
    RegularFile = (byte)'0',
}

internal abstract class TarEntry
{
    protected TarEntry(TarEntryType entryType, string entryName)
    {
        EntryType = entryType;
        Name = entryName;
    }

    public TarEntryType EntryType { get; }

    public string Name { get; }

    public long Length { get; private protected set; }

    public Stream? DataStream { get; set; }

    public DateTimeOffset ModificationTime { get; set; }
}

internal sealed class PaxTarEntry : TarEntry
{
    public PaxTarEntry(TarEntryType entryType, string entryName)
        : base(entryType, entryName)
    {
    }

    internal PaxTarEntry(SharpTarEntry entry, Stream data)
        : base((TarEntryType)entry.TarHeader.TypeFlag, entry.Name)
    {
        Length = entry.Size;
        ModificationTime = new DateTimeOffset(DateTime.SpecifyKind(entry.ModTime, DateTimeKind.Utc));
        DataStream = data;
    }
}

internal sealed class TarWriter : IAsyncDisposable
{
    private readonly SharpTarOutputStream _output;

    /// <summary>
    /// The format argument is ignored here, unlike on .NET, where it sets the writer's default
    /// entry format.
    /// </summary>
    public TarWriter(Stream archiveStream, TarEntryFormat format, bool leaveOpen)
    {
        _output = new SharpTarOutputStream(archiveStream, Encoding.UTF8) { IsStreamOwner = !leaveOpen };
    }

    public Task WriteEntryAsync(TarEntry entry, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var content = entry.DataStream;
        var header = SharpTarEntry.CreateTarEntry(entry.Name);
        header.TarHeader.TypeFlag = (byte)entry.EntryType;
        header.ModTime = entry.ModificationTime.UtcDateTime;
        header.Size = content is null ? 0 : content.Length - content.Position;
        _output.PutNextEntry(header);
        content?.CopyTo(_output);
        _output.CloseEntry();
    }, cancellationToken);

    public ValueTask DisposeAsync() => new(Task.Run(_output.Dispose));
}

internal sealed class TarReader : IAsyncDisposable
{
    private readonly SharpTarInputStream _input;

    public TarReader(Stream archiveStream, bool leaveOpen = false)
    {
        _input = new SharpTarInputStream(archiveStream, Encoding.UTF8) { IsStreamOwner = !leaveOpen };
    }

    /// <summary>
    /// copyData is ignored, and the entry's DataStream always reads straight from the shared tar
    /// stream, so it is usable only until the next call. On .NET, copyData set to true copies the
    /// entry's data into a MemoryStream that stays readable afterwards.
    /// </summary>
    public Task<TarEntry?> GetNextEntryAsync(bool copyData = false, CancellationToken cancellationToken = default) => Task.Run<TarEntry?>(() =>
    {
        var entry = _input.GetNextEntry();
        return entry is null ? null : new PaxTarEntry(entry, new EntryDataStream(_input, entry.Size));
    }, cancellationToken);

    public ValueTask DisposeAsync() => new(Task.Run(_input.Dispose));

    /// <summary>Reads the current entry's data from the tar stream, without closing it.</summary>
    private sealed class EntryDataStream(SharpTarInputStream input, long length) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            Task.Run(() => input.Read(buffer, offset, count), cancellationToken);

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
