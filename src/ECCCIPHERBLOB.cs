/*
 * Packed ECC ciphertext layout: 64-byte X and Y coordinates, a 32-byte hash, a length, and a
 * one-byte cipher array.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ECCCIPHERBLOB
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	private byte[] XCoordinate;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	private byte[] YCoordinate;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	private byte[] HASH;

	private ulong CipherLen;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
	private byte[] Cipher;
}
