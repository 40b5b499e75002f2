/*
 * Packed layout: a 64-bit bit length, then a 64-byte key buffer.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ECCPRIVATEKEYBLOB
{
	private ulong BitLen;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	private byte[] PrivateKey;
}
