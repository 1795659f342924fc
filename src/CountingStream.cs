/*
 * Wraps another stream and forwards every operation to it, keeping running totals of bytes written
 * and read for GetBytesWritten and GetBytesRead. Seeking, SetLength and setting Position leave the
 * totals unchanged.
 */
using System;
using System.IO;

/// <summary>
/// Pass-through stream that tallies bytes. Reads add the count actually returned, so a short read
/// or end of stream adds only what it read.
/// </summary>
internal sealed class CountingStream : Stream
{
    private readonly Stream inner;

    private Int64 bytesWritten;

    private Int64 bytesRead;

    public CountingStream(Stream stream)
    {
        if (stream == null)
        {
            // A null inner stream is rejected here, so the forwarding members can use inner
            // without checks.
            throw new ArgumentNullException(ResourceStringDecoder.ResolveString(-1705415216));
        }

        inner = stream;
    }

    public override void Flush()
    {
        inner.Flush();
    }

    public override Int64 Seek(Int64 offset, SeekOrigin origin)
    {
        return inner.Seek(offset, origin);
    }

    public override void SetLength(Int64 value)
    {
        inner.SetLength(value);
    }

    public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
    {
        Int32 read = inner.Read(buffer, offset, count);
        bytesRead += read;
        return read;
    }

    public override void Write(Byte[] buffer, Int32 offset, Int32 count)
    {
        // A write is counted at its requested size before forwarding, so a Write that throws
        // partway is still counted in full.
        bytesWritten += count;
        inner.Write(buffer, offset, count);
    }

    public Int64 GetBytesWritten()
    {
        return bytesWritten;
    }

    public Int64 GetBytesRead()
    {
        return bytesRead;
    }

    public override Boolean CanRead
    {
        get { return inner.CanRead; }
    }

    public override Boolean CanSeek
    {
        get { return inner.CanSeek; }
    }

    public override Boolean CanWrite
    {
        get { return inner.CanWrite; }
    }

    public override Int64 Length
    {
        get { return inner.Length; }
    }

    public override Int64 Position
    {
        get { return inner.Position; }
        set { inner.Position = value; }
    }
}
