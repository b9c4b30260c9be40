// Stand-in for the ComponentAce zlib library (ComponentAce.Compression.Libs.zlib), which is not
// served here. Only the members the project calls, written over DotNetZip's Ionic.Zlib codec.
using System;
using System.IO;
using Ionic.Zlib;

namespace ComponentAce.Compression.Libs.zlib
{
  public sealed class zlibConst
  {
    public const int Z_DEFAULT_COMPRESSION = -1;
  }

  /// <summary>
  /// Writes through a zlib codec into the stream it wraps: built with a level it deflates (zlib
  /// header), built without one it inflates. finish() drains the codec; the wrapped stream stays
  /// open until Close().
  /// </summary>
  public class ZOutputStream : Stream
  {
    private Stream m_out;
    private ZlibCodec m_z = new ZlibCodec();
    private bool m_compress, m_finished;
    private byte[] m_buf = new byte[4096];

    public ZOutputStream(Stream output)
    {
      m_out = output;
      m_z.InitializeInflate(true);
    }

    public ZOutputStream(Stream output, int level)
    {
      m_out = output;
      m_compress = true;
      m_z.InitializeDeflate(level < 0 ? CompressionLevel.Default : (CompressionLevel)level, true);
    }

    public long TotalIn { get { return m_z.TotalBytesIn; } }
    public long TotalOut { get { return m_z.TotalBytesOut; } }

    private void Run(FlushType flush)
    {
      do
      {
        m_z.OutputBuffer = m_buf; m_z.NextOut = 0; m_z.AvailableBytesOut = m_buf.Length;
        int rc = m_compress ? m_z.Deflate(flush) : m_z.Inflate(flush);
        if (rc != ZlibConstants.Z_OK && rc != ZlibConstants.Z_STREAM_END && rc != ZlibConstants.Z_BUF_ERROR)
          throw new IOException("zlib: " + m_z.Message);
        m_out.Write(m_buf, 0, m_buf.Length - m_z.AvailableBytesOut);
        if (rc == ZlibConstants.Z_STREAM_END || (rc == ZlibConstants.Z_BUF_ERROR && m_z.AvailableBytesOut != 0)) break;
      } while (m_z.AvailableBytesIn > 0 || m_z.AvailableBytesOut == 0);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (count == 0) return;
      m_z.InputBuffer = buffer; m_z.NextIn = offset; m_z.AvailableBytesIn = count;
      Run(FlushType.None);
    }

    public void finish()
    {
      if (m_finished) return;
      m_finished = true;
      m_z.AvailableBytesIn = 0;
      if (m_compress) { Run(FlushType.Finish); m_z.EndDeflate(); }
      else m_z.EndInflate();
    }

    public override void Flush() { m_out.Flush(); }

    public override void Close()
    {
      try { finish(); m_out.Close(); }
      catch (Exception) { }
      base.Close();
    }

    public override bool CanRead { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
  }
}
