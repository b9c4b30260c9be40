using Priteren.Common.Structs;
using Xunit;

namespace Priteren.Tests
{
    public class StructsTests
    {
        [Fact]
        public void IdentifierCodeChecksTheRomCrcAndReadsBackItsText()
        {
            // Text form is first byte, bytes 6 down to 1, then the last byte:
            // "02-00000001B81C-A2".
            _IdentifierCode rom = new byte[] { 0x02, 0x1C, 0xB8, 0x01, 0x00, 0x00, 0x00, 0xA2 };
            Assert.True(rom.IsValid());
            Assert.Equal("02-00000001B81C-A2", rom.ToString('F'));
            _IdentifierCode read = rom.ToString();
            Assert.Equal((byte[])rom, (byte[])read);
            // Only the last byte differs, so the CRC check fails.
            Assert.False(((_IdentifierCode)new byte[] { 0x02, 0x1C, 0xB8, 0x01, 0x00, 0x00, 0x00, 0xA3 }).IsValid());
            Assert.False(new _IdentifierCode().IsValid());
        }

        [Fact]
        public void VersionWordIsDecimalPackedAndTextRoundTrips()
        {
            // Decimal packing: 2*1000 + 5*100 + 15 = 2515.
            _Version v = (ushort)2515;
            Assert.Equal(new _Version(2, 5, 15), v);
            Assert.Equal(2515, (ushort)v);
            Assert.Equal(v, (_Version)v.ToString());
        }
    }
}
