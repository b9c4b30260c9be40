using System.IO;
using Priteren.Common;
using Xunit;

namespace Priteren.Tests
{
    public class CompareTests
    {
        [Fact]
        public void CompareToTxtShowsOnlyDifferingBytesOnBothSides()
        {
            var a = new MemoryStream(new byte[] { 1, 2, 3, 4 });
            var b = new MemoryStream(new byte[] { 1, 9, 3 });
            string[] lines = CCompare.CompareToTxt("a.bin", a, "b.bin", b).ReadToEnd()
                .Split(new[] { '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Both streams fit in one 16-byte row, so the output is exactly one line past the
            // header.
            Assert.Equal(CCompare.HeaderLengh + 1, lines.Length);
            Assert.Equal("a.bin", lines[1]);
            // Bytes equal on both sides print as "--". The row has 16 columns per side. Byte 3
            // (04) exists only on the left and is "--" on the right.
            string expected = "0000: -- 02 -- 04" + string.Concat(System.Linq.Enumerable.Repeat(" --", 12))
                + "   ===   -- 09 --" + string.Concat(System.Linq.Enumerable.Repeat(" --", 13));
            Assert.Equal(expected, lines[CCompare.HeaderLengh]);
        }
    }
}
