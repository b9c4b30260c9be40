using System;
using System.Globalization;
using System.Text;

namespace IntelHex
{
  /// <summary>
  /// One Intel HEX record: ":LLAAAATT[DD..]CC". The byte[] form is what the bootloader receives:
  /// ':' followed by count, address (high, low), type, data and checksum as binary bytes.
  /// </summary>
  public class IntelHexLine
  {
    /// <summary>
    /// Record types of the firmware images. Their upper address word comes in type 04 records
    /// (0x0000 flash, 0x00F0 EEPROM), which the update names the segment.
    /// </summary>
    public enum _RecordType : byte
    {
      Data = 0,
      EndOfFile = 1,
      ExtendedSegmentAddress = 4
    }

    public byte ByteCount { get; set; }
    public ushort Address { get; set; }
    public _RecordType RecordType { get; set; }
    public byte[] Data { get; set; }
    public byte Checksum { get; set; }

    /// <summary>
    /// Two's complement of the sum of count, address, type and data bytes.
    /// </summary>
    public byte ChecksunCalculate()
    {
      int sum = ByteCount + (Address >> 8) + (Address & 0xFF) + (byte)RecordType;
      if (Data != null)
      {
        foreach (byte b in Data)
        {
          sum += b;
        }
      }
      return (byte)(-sum);
    }

    /// <summary>
    /// Parses a text record; throws when the prefix, the hex digits, the length or the checksum
    /// is wrong.
    /// </summary>
    public static IntelHexLine Parse(string text)
    {
      text = text.Trim();
      if (text.Length < 11 || text[0] != ':' || (text.Length - 1) % 2 != 0)
      {
        throw new FormatException("Invalid Intel HEX record: " + text);
      }
      byte[] raw = new byte[(text.Length - 1) / 2];
      for (int i = 0; i < raw.Length; i++)
      {
        raw[i] = byte.Parse(text.Substring(1 + i * 2, 2), NumberStyles.HexNumber);
      }
      if (raw[0] + 5 != raw.Length)
      {
        throw new FormatException("Invalid Intel HEX record length: " + text);
      }
      IntelHexLine line = new IntelHexLine()
      {
        ByteCount = raw[0],
        Address = (ushort)((raw[1] << 8) | raw[2]),
        RecordType = (_RecordType)raw[3],
        Data = new byte[raw[0]],
        Checksum = raw[raw.Length - 1]
      };
      Array.Copy(raw, 4, line.Data, 0, raw[0]);
      if (line.ChecksunCalculate() != line.Checksum)
      {
        throw new FormatException("Invalid Intel HEX record checksum: " + text);
      }
      return line;
    }

    public static implicit operator byte[](IntelHexLine line)
    {
      int count = (line.Data == null) ? 0 : line.Data.Length;
      byte[] buffer = new byte[count + 6];
      buffer[0] = (byte)':';
      buffer[1] = line.ByteCount;
      buffer[2] = (byte)(line.Address >> 8);
      buffer[3] = (byte)line.Address;
      buffer[4] = (byte)line.RecordType;
      if (count > 0)
      {
        Array.Copy(line.Data, 0, buffer, 5, count);
      }
      buffer[buffer.Length - 1] = line.Checksum;
      return buffer;
    }

    public override string ToString()
    {
      byte[] buffer = this;
      StringBuilder text = new StringBuilder(":");
      for (int i = 1; i < buffer.Length; i++)
      {
        text.Append(buffer[i].ToString("X2"));
      }
      return text.ToString();
    }
  }
}
