/*
 * Two-byte packed version, major then minor, nested inside DEVINFO.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct VERSION
{
	private byte major;

	private byte minor;
}
