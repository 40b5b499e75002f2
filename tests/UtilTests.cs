/*
 * Pins the Util conversion helpers that sit between byte arrays, hex text, integers and
 * BouncyCastle BigIntegers. The checks cover byte order, the fixed 32-byte width for big integers,
 * the case of the hex output, how bad input is handled for each parser, and the fallback value
 * used when parsing fails.
 */
using System;
using Com.SM;
using Org.BouncyCastle.Math;
using Xunit;

namespace ElmeTra.Tests
{
    public class UtilTests
    {
        [Fact]
        public void Conversions_BetweenHexBytesAndIntegers()
        {
            // Integers, least significant byte first.
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, Util.intToBytes(0x01020304));
            Assert.Equal(0x01020304, Util.byteToInt(new byte[] { 4, 3, 2, 1 }));
            Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, Util.longToBytes(0x0102030405060708));

            // Big integers: 32 bytes wide without the sign byte, right-aligned when shorter.
            BigInteger top = new BigInteger("FF" + new string('0', 62), 16);
            Assert.Equal(32, Util.byteConvert32Bytes(top).Length);
            Assert.Equal(0xFF, Util.byteConvert32Bytes(top)[0]);
            // 0x0102 needs two bytes, so it lands at offsets 30 and 31 of the 32.
            byte[] small = Util.byteConvert32Bytes(BigInteger.ValueOf(0x0102));
            Assert.Equal(new byte[] { 1, 2 }, Util.subByte(small, 30, 2));
            Assert.Null(Util.byteConvert32Bytes(null));
            // The lone 0x80 is read as unsigned 128, not as -128.
            Assert.Equal(BigInteger.ValueOf(128), Util.byteConvertInteger(new byte[] { 0x80 }));

            // Hex text.
            Assert.Equal("0AFF", Util.getHexString(new byte[] { 0x0A, 0xFF }));
            // encodeHexString is the only one of these three that writes lowercase.
            Assert.Equal("0aff", Util.encodeHexString(new byte[] { 0x0A, 0xFF }));
            Assert.Equal("0AFF", Util.byteToHex(new byte[] { 0x0A, 0xFF }));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Util.hexStringToBytes("0aff"));
            // An empty string gives null rather than an empty array.
            Assert.Null(Util.hexStringToBytes(""));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Util.decodeHex("0aff".ToCharArray()));
            // Odd-length input raises a plain Exception here, but an ArgumentException from
            // hexToByte below.
            Assert.Throws<Exception>(() => Util.decodeHex("abc".ToCharArray()));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Util.hexToByte("0AFF"));
            Assert.Throws<ArgumentException>(() => Util.hexToByte("ABC"));

            // Numbers and characters as text.
            Assert.Equal(31, Util.hexStringToAlgorism("1f"));
            // 255 is "FF", padded on the left with zeros to 4 digits.
            Assert.Equal("00FF", Util.algorismToHexString(255, 4));
            // Input longer than the width is cut to its first 4 characters.
            Assert.Equal("ABCD", Util.patchHexString("ABCDE", 4));
            // Each hex digit becomes four bits: A is 1010 and 3 is 0011.
            Assert.Equal("10100011", Util.hexStringToBinary("A3"));
            Assert.Equal(5, Util.binaryToAlgorism("101"));
            Assert.Equal("4142", Util.StringToAsciiString("AB"));
            Assert.Equal("AB", Util.AsciiStringToString("4142"));
            // "00410042" is split into the 4-digit groups 0041 and 0042, which give 'A' and 'B'.
            Assert.Equal("AB", Util.hexStringToString("00410042", 4));
            Assert.Equal(255, Util.parseToInt("ff", 0, 16));
            // "x" does not parse, so the supplied 7 is returned.
            Assert.Equal(7, Util.parseToInt("x", 7));
        }
    }
}
