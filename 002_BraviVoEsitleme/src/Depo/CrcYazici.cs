/*
 * Forwards writes to a target stream while keeping a running CRC-32 of every byte written.
 */
namespace BraviVo.Esitleme.Depo;

/// <summary>Akışa gelen her baytin CRC'sini hedefe gecirirken hesaplar. Okuma yapilmaz:
/// sınama toplami yazılarak gelir, okunarak degil.</summary>
internal sealed class CrcYazici : Stream
{
    private readonly Stream _hedef;
    /// <summary>
    /// Starts at 0 and is chained through Crc32.Update, so after ordered writes it equals
    /// Crc32.Hesapla of their concatenation.
    /// </summary>
    public uint Crc { get; private set; }

    /// <summary>
    /// Disposing this wrapper leaves the target open; its creator must close it.
    /// </summary>
    public CrcYazici(Stream hedef) => _hedef = hedef;

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Crc is updated before forwarding, so a throwing target write still leaves those bytes
        // counted.
        Crc = Crc32.Update(Crc, buffer.AsSpan(offset, count));
        _hedef.Write(buffer, offset, count);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Crc = Crc32.Update(Crc, buffer);
        _hedef.Write(buffer);
    }

    public override void Flush() => _hedef.Flush();

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
