/*
 * Device information record packed with no padding for native marshaling. It holds version pairs,
 * fixed-size character arrays, 64-bit capability and space counters, and a reserved block of 64
 * ulong values.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct DEVINFO
{
	public VERSION Version;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public char[] Manufacturer;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public char[] Issuer;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public char[] Label;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public char[] SerialNumber;

	public VERSION HWVersion;

	public VERSION FirmwareVersion;

	public ulong AlgSymCap;

	public ulong AlgAsymCap;

	public ulong AlgHashCap;

	public ulong DevAuthAlgId;

	public ulong TotalSpace;

	public ulong FreeSpace;

	public ulong MaxECCBufferSize;

	public ulong MaxBufferSize;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public ulong[] Reserved;
}
