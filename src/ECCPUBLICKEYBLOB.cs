/*
 * Packed ECC public key layout: a bit length, then 64-byte X and Y coordinate buffers.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ECCPUBLICKEYBLOB
{
	public ulong BitLen;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public byte[] XCoordinate;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public byte[] YCoordinate;
}
