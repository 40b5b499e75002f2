/*
 * Static helpers that convert between integers, byte arrays, big integers and text. Integers go to
 * and from little-endian byte arrays, and BouncyCastle big integers go to and from 32-byte
 * unsigned big-endian arrays. Several separate families turn bytes or characters into hex text and
 * back: some pad each byte to two digits and some do not. Others turn hex into binary text, ints
 * or characters. The only state the methods share is the two digit tables that the encodeHex
 * overloads pick between.
 */
namespace Com.SM
{
	public class Util
	{
		/// <summary>
		/// Lowest byte first, so 0x01020304 yields {0x04, 0x03, 0x02, 0x01}.
		/// </summary>
		public static byte[] intToBytes(int num)
		{
			byte[] b = new byte[4];
			b[0] = (byte)(0xff & num);
			b[1] = (byte)(0xff & num >> 8);
			b[2] = (byte)(0xff & num >> 16);
			b[3] = (byte)(0xff & num >> 24);
			return b;
		}

		/// <summary>
		/// Inverse of intToBytes: it reads bytes[0..3] as little-endian, so it needs at least four
		/// bytes and ignores any after them.
		/// </summary>
		public static int byteToInt(byte[] bytes)
		{
			int targets = 0;
			int tmp = 0;
			tmp = 0xff & bytes[0];
			targets |= tmp;

			tmp = (0xff & bytes[1]) << 8;
			targets |= tmp;

			tmp = (0xff & bytes[2]) << 16;
			targets |= tmp;

			tmp = (0xff & bytes[3]) << 24;
			targets |= tmp;

			return targets;
		}

		public static byte[] longToBytes(long num)
		{
			byte[] b = new byte[8];
			for(int i = 0; i < 8; i++)
			{
				b[i] = (byte)(0xff & (num >> (i*8)));
			}
			return b;
		}

		/// <summary>
		/// ToByteArray is big-endian two's complement. A value whose top bit is set comes back as
		/// 33 bytes with a leading zero sign byte, and that byte is dropped. Shorter results are
		/// left-padded with zeros, so the value 1 becomes 31 zero bytes followed by 0x01.
		/// </summary>
		public static byte[] byteConvert32Bytes(Org.BouncyCastle.Math.BigInteger n)
		{
			byte[] tmpd = null;
			if (n == null)
			{
				return null;
			}

			if (n.ToByteArray().Length == 33)
			{
				tmpd = new byte[32];
				System.Array.Copy(n.ToByteArray(), 1, tmpd, 0, 32);
			}
			else if (n.ToByteArray().Length == 32)
			{
				tmpd = n.ToByteArray();
			}
			else
			{
				tmpd = new byte[32];
				for (int i = 0; i < 32 - n.ToByteArray().Length; i++)
				{
					tmpd[i] = 0;
				}
				System.Array.Copy(n.ToByteArray(), 0, tmpd, 32 - n.ToByteArray().Length, n.ToByteArray().Length);
			}
			return tmpd;
		}

		public static Org.BouncyCastle.Math.BigInteger byteConvertInteger(byte[] b)
		{
			// The BigInteger(byte[]) constructor reads two's complement, so a first byte above
			// 0x7F would make the result negative. Prepending a zero byte keeps it positive:
			// {0xFF} gives 255, not -1.
			if (b[0] > 0x7f)
			{
				byte[] temp = new byte[b.Length + 1];
				temp[0] = 0;
				System.Array.Copy(b, 0, temp, 1, b.Length);
				return new Org.BouncyCastle.Math.BigInteger(temp);
			}
			return new Org.BouncyCastle.Math.BigInteger(b);
		}

		public static string getHexString(byte[] bytes)
		{
			return getHexString(bytes, true);
		}

		public static string getHexString(byte[] bytes, bool upperCase)
		{
			string ret = "";
			for (int i = 0; i < bytes.Length; i++)
			{
				// Adding 0x100 forces three hex digits, such as 10a for 0x0A, and Substring(1)
				// drops the leading 1, leaving exactly two digits per byte.
				ret += System.Convert.ToString((bytes[i] & 0xFF) + 0x100, 16).Substring(1);
			}
			return upperCase ? ret.ToUpper() : ret;
		}

		public static void printHexString(byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i++)
			{
				string hex = System.Convert.ToString(bytes[i] & 0xFF, 16);
				if (hex.Length == 1)
				{
					hex = '0' + hex;
				}
				System.Console.Out.WriteLine("0x" + hex.ToUpper() + ",");
			}
			System.Console.Out.WriteLine("");
		}

		/// <summary>
		/// Null or empty input returns null. The input is uppercased because charToByte only knows
		/// uppercase digits. With an odd length the last character is ignored, so ABC gives the
		/// single byte 0xAB.
		/// </summary>
		public static byte[] hexStringToBytes(string hexString)
		{
			if (hexString == null || hexString.Equals(""))
			{
				return null;
			}
			hexString = hexString.ToUpper();
			int length = hexString.Length / 2;
			char[] hexChars = hexString.ToCharArray();
			byte[] d = new byte[length];
			for (int i = 0; i < length; i++)
			{
				int pos = i * 2;
				d[i] = (byte)(charToByte(hexChars[pos]) << 4 | charToByte(hexChars[pos + 1]));
			}
			return d;
		}

		public static byte charToByte(char c)
		{
			return (byte)"0123456789ABCDEF".IndexOf(c);
		}

		private static char[] DIGITS_LOWER = new char[] {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};

		private static char[] DIGITS_UPPER = new char[] {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'};


		/// <summary>
		/// With no flag the output is lowercase, because true is passed and true selects
		/// DIGITS_LOWER.
		/// </summary>
		public static char[] encodeHex(byte[] data)
		{
			return encodeHex(data, true);
		}

		public static char[] encodeHex(byte[] data, bool toLowerCase)
		{
			return encodeHex(data, toLowerCase ? DIGITS_LOWER : DIGITS_UPPER);
		}

		/// <summary>
		/// Writes two characters per byte, high nibble first: 0x3C with lowercase digits gives 3
		/// then c.
		/// </summary>
		protected static char[] encodeHex(byte[] data, char[] toDigits)
		{
			int l = data.Length;
			char[] @out = new char[l << 1];
			// two characters form the hex value.
			for (int i = 0, j = 0; i < l; i++)
			{
				@out[j++] = toDigits[(0xF0 & data[i]) >> 4];
				@out[j++] = toDigits[0x0F & data[i]];
			}
			return @out;
		}

		public static string encodeHexString(byte[] data)
		{
			return encodeHexString(data, true);
		}

		public static string encodeHexString(byte[] data, bool toLowerCase)
		{
			return encodeHexString(data, toLowerCase ? DIGITS_LOWER : DIGITS_UPPER);
		}

		protected static string encodeHexString(byte[] data, char[] toDigits)
		{
			return new string(encodeHex(data, toDigits));
		}

		/// <summary>
		/// Odd lengths throw before any work is done. Each pair then becomes one byte, with the
		/// first character as the high nibble.
		/// </summary>
		public static byte[] decodeHex(char[] data)
		{
			int len = data.Length;
			if ((len & 0x01) != 0)
			{
				throw new System.Exception("Odd number of characters.");
			}
			byte[] @out = new byte[len >> 1];
			// two characters form the hex value.
			int i = 0;
			int j = 0;
			while (j < len)
			{
				int f = toDigit(data[j], j) << 4;
				j++;
				f = f | toDigit(data[j], j);
				j++;
				@out[i] = unchecked((byte)(f & 0xFF));
				i++;
			}
			return @out;
		}

		protected static int toDigit(char ch, int index)
		{
			// Parses the single character as base 16 in either case; a non-hex character makes
			// Convert throw a FormatException.
			int digit = System.Convert.ToInt32(ch.ToString(), 16);
			if (digit == -1)
			{
				throw new System.Exception("Illegal hexadecimal character " + ch + " at index " + index);
			}
			return digit;
		}

		/// <summary>
		/// 字符串转换为Ascii字符串
		/// </summary>
		public static string StringToAsciiString(string content)
		{
			// Appends each character code in lowercase hex with no padding. AB gives 4142, but a
			// tab gives only 9.
			string result = "";
			int max = content.Length;
			for (int i = 0; i < max; i++)
			{
				char c = content[i];
				string b = System.Convert.ToString(c, 16);
				result = result + b;
			}
			return result;
		}

		/// <summary>
		/// 16进制字符串直接转换为用来参与hash运算的字符串
		/// </summary>
		/// <param name="hexString"> 16进制字符串 </param>
		/// <param name="encodeType"> 每个字符所占的16进制位数 </param>
		public static string hexStringToString(string hexString, int encodeType)
		{

			// Cuts the input into chunks of encodeType characters and casts each parsed chunk to a
			// char, dropping any leftover tail. With encodeType 2, 4142 gives AB; with encodeType
			// 4, 00410042 gives AB.
			string result = "";
			int max = hexString.Length / encodeType;
			for (int i = 0; i < max; i++)
			{
				char c = (char) hexStringToAlgorism(hexString.Substring(i * encodeType, encodeType));
				result += c;
			}
			return result;
		}

		/// <summary>
		/// 16进制转换成为10进制
		/// </summary>
		/// <param name="hex"> 16进制字符串 </param>
		/// <returns> 10进制整数 </returns>
		public static int hexStringToAlgorism(string hex)
		{

			// Walks from the last character and weights each digit by 16 raised to its distance
			// from the right. Letters map to their code minus 55, so A is 10. For example, 1F
			// gives 15 + 1*16 = 31.
			hex = hex.ToUpper();
			int max = hex.Length;
			int result = 0;
			for (int i = max; i > 0; i--)
			{
				char c = hex[i - 1];
				int algorism = 0;
				if (c >= '0' && c <= '9')
				{
					algorism = c - '0';
				}
				else
				{
					algorism = c - 55;
				}
				result += System.Convert.ToInt32(System.Math.Pow(16, max - i) * algorism);
			}
			return result;
		}

		/// <summary>
		/// 16 转 2进制
		/// </summary>
		/// <param name="hex"> 16进制字符串 </param>
		/// <returns> 2进制字符串 </returns>
		public static string hexStringToBinary(string hex)
		{
			// Each hex digit becomes four binary characters, so A3 gives 10100011. Any other
			// character adds nothing.
			hex = hex.ToUpper();
			string result = "";
			int max = hex.Length;
			for (int i = 0; i < max; i++)
			{
				char c = hex[i];
				switch (c)
				{
				case '0':
					result += "0000";
					break;
				case '1':
					result += "0001";
					break;
				case '2':
					result += "0010";
					break;
				case '3':
					result += "0011";
					break;
				case '4':
					result += "0100";
					break;
				case '5':
					result += "0101";
					break;
				case '6':
					result += "0110";
					break;
				case '7':
					result += "0111";
					break;
				case '8':
					result += "1000";
					break;
				case '9':
					result += "1001";
					break;
				case 'A':
					result += "1010";
					break;
				case 'B':
					result += "1011";
					break;
				case 'C':
					result += "1100";
					break;
				case 'D':
					result += "1101";
					break;
				case 'E':
					result += "1110";
					break;
				case 'F':
					result += "1111";
					break;
				default:
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Ascii字符串转换为String
		/// </summary>
		public static string AsciiStringToString(string content)
		{
			// Every two hex characters become one character, so 4142 gives AB; an odd trailing
			// character is dropped.
			string result = "";
			int length = content.Length / 2;
			for (int i = 0; i < length; i++)
			{
				string c = content.Substring(i * 2, 2);
				int a = hexStringToAlgorism(c);
				char d = System.Convert.ToChar(a);
				string b = System.Convert.ToString(d);
				result = result + b;
			}
			return result;
		}

		/// <summary>
		/// 10 - 16 整数, 不足maxLength长度左补0
		/// </summary>
		/// <param name="algorism"> 10进制整数 </param>
		/// <param name="maxLength"> 补位后的总长度 </param>
		/// <returns> 16进制补位后的16进制字符串(大写) </returns>
		public static string algorismToHexString(int algorism, int maxLength)
		{
			// Pads the hex to an even number of digits and uppercases it, then patchHexString fits
			// it to maxLength. For example, 255 with maxLength 4 gives FF, then 00FF.
			string result = "";
			result = System.Convert.ToString(algorism, 16);
			if (result.Length % 2 == 1)
			{
				result = "0" + result;
			}
			return patchHexString(result.ToUpper(), maxLength);
		}

		/// <summary>
		/// byte(字节)逐个转化为字符
		/// </summary>
		/// <param name="bytearray">  需要转化的byte数组 </param>
		/// <returns> 转化后的String </returns>
		public static string byteToString(byte[] bytearray)
		{
			string result = "";
			char temp;

			int length = bytearray.Length;
			for (int i = 0; i < length; i++)
			{
				// Each byte becomes the character with the same code, 0 to 255.
				temp = (char) bytearray[i];
				result += temp;
			}
			return result;
		}

		/// <summary>
		/// 二进制转为10进制
		/// </summary>
		/// <param name="binary"> 2进制 </param>
		/// <returns> 10进制结果 </returns>
		public static int binaryToAlgorism(string binary)
		{
			int max = binary.Length;
			int result = 0;
			// Uses the same right-to-left weighting with powers of two: 101 gives 1 + 0 + 4 = 5.
			for (int i = max; i > 0; i--)
			{
				char c = binary[i - 1];
				int algorism = c - '0';
				result += System.Convert.ToInt32(System.Math.Pow(2, max - i) * algorism);
			}
			return result;
		}

		/// <summary>
		/// 10 转 16 进制, 左补0
		/// </summary>
		/// <param name="algorism"> 整形数字 </param>
		/// <returns> 16进制字符串 </returns>
		public static string algorismToHEXString(int algorism)
		{
			string result = "";
			result = System.Convert.ToString(algorism, 16);
			if (result.Length % 2 == 1)
			{
				result = "0" + result;
			}
			result = result.ToUpper();
			return result;
		}

		/// <summary>
		/// 左补零,补位后总长=maxLength
		/// </summary>
		public static string patchHexString(string str, int maxLength)
		{
			// Left-pads with zeros up to maxLength. A longer string is cut to its first maxLength
			// characters, so 1234 with maxLength 2 gives 12.
			string temp = "";
			for (int i = 0; i < maxLength - str.Length; i++)
			{
				temp = "0" + temp;
			}
			str = (temp + str).Substring(0, maxLength);
			return str;
		}

		public static int parseToInt(string s, int defaultInt, int radix)
		{
			int i = 0;
			try
			{
				// Any exception, including one for an unsupported radix, yields defaultInt.
				i = System.Convert.ToInt32(s, radix);
			}
			catch (System.Exception)
			{
				i = defaultInt;
			}
			return i;
		}

		public static int parseToInt(string s, int defaultInt)
		{
			int i = 0;
			try
			{
				i = System.Convert.ToInt32(s);
			}
			catch (System.Exception)
			{
				i = defaultInt;
			}
			return i;
		}

		public static byte[] hexToByte(string hex)
		{
			// Odd lengths throw ArgumentException, and non-hex characters make Convert.ToInt32
			// throw.
			if (hex.Length % 2 != 0)
			{
				throw new System.ArgumentException();
			}
			char[] arr = hex.ToCharArray();
			byte[] b = new byte[hex.Length / 2];
			int i = 0;
			int j = 0;
			int l = hex.Length;
			while (i < l)
			{
				// arr[i++] followed by arr[i] takes the characters at i and i+1; the later i++
				// moves on to the next pair.
				string swap = "" + arr[i++] + arr[i];
				int byteint = System.Convert.ToInt32(swap, 16) & 0xff;
				b[j] = System.Convert.ToByte(byteint);
				i++;
				j++;
			}
			return b;
		}

		public static string byteToHex(byte[] b)
		{
			// Null throws. Every byte gives two uppercase digits, so {0x0A} gives 0A.
			if (b == null)
			{
				throw new System.ArgumentNullException("Argument b ( byte array ) is null! ");
			}
			string hs = "";
			string stmp = "";
			for (int n = 0; n < b.Length; n++)
			{
				stmp = System.Convert.ToString(b[n] & 0xff, 16);
				if (stmp.Length == 1)
				{
					hs = hs + "0" + stmp;
				}
				else
				{
					hs = hs + stmp;
				}
			}
			return hs.ToUpper();
		}

		public static byte[] subByte(byte[] input, int startIndex, int length)
		{
			// Copies length bytes starting at startIndex. A range that runs past the end of input
			// throws IndexOutOfRangeException.
			byte[] bt = new byte[length];
			for (int i = 0; i < length; i++)
			{
				bt[i] = input[i + startIndex];
			}
			return bt;
		}
	}
}
