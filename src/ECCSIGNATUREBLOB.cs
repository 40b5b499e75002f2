using System.Runtime.InteropServices;

/// <summary>
/// Packed layout: 64-byte r followed by 64-byte s, 128 bytes in all; a 256-bit value fills the
/// low 32 bytes of each.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ECCSIGNATUREBLOB
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public byte[] r;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public byte[] s;
}
