/*
 * Wraps the USB key's SKF driver, which is loaded at run time. The constructor tries to load the
 * library and, when that works, looks up twelve exports and turns each one into a delegate. The
 * public SKF_ methods pass their arguments straight to those delegates, except
 * SKF_WaitForDevEvent, which turns the name buffer into a string. When loading fails the
 * constructor returns early, hModule stays zero and every delegate stays null, so any SKF_ call
 * then throws NullReferenceException; callers check hModule first. After Unload the delegates
 * still point into the freed library and must not be called.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The USB key's SKF driver, ShuttleCsp11_3000GM, loaded at run time. The prototypes are those of
/// the SKF standard with ULONG as UInt64 and BOOL as int. hModule stays IntPtr.Zero when the driver
/// can't be loaded; the functions are bound once, in the constructor.
/// </summary>
internal class ShuttleCSP3000
{
	/// <summary>
	/// Zero both when loading failed and after Unload.
	/// </summary>
	public IntPtr hModule = IntPtr.Zero;

	public string strDeviceName = "";

	/// <summary>
	/// These delegate types declare no UnmanagedFunctionPointer attribute, so the default calling
	/// convention applies and string parameters are marshalled as ANSI.
	/// </summary>
	private delegate UInt64 WaitForDevEventProc(byte[] szDevName, ref UInt64 pulDevNameLen, ref UInt64 pulEvent);

	private delegate UInt64 OpenByNameProc(string szName, out IntPtr phHandle);

	/// <summary>
	/// One shape serves both OpenApplication and OpenContainer: a parent handle, a name, and the
	/// new handle as an out value.
	/// </summary>
	private delegate UInt64 OpenChildProc(IntPtr hParent, string szName, out IntPtr phHandle);

	/// <summary>
	/// Serves the disconnect and both close calls, which each take only a handle.
	/// </summary>
	private delegate UInt64 CloseProc(IntPtr hHandle);

	private delegate UInt64 VerifyPINProc(IntPtr hApplication, UInt64 ulPINType, string szPIN, ref UInt64 pulRetryCount);

	private delegate UInt64 GetContainerTypeProc(IntPtr hContainer, ref UInt64 pulContainerType);

	/// <summary>
	/// The driver gets the address of pbCert, so callers pass the first element of their buffer and
	/// the driver fills that array. pulCertLen carries the buffer size in and, by SKF convention,
	/// the certificate length out.
	/// </summary>
	private delegate UInt64 ExportCertificateProc(IntPtr hContainer, int bSignFlag, ref byte pbCert, ref UInt64 pulCertLen);

	private delegate UInt64 ExportPublicKeyProc(IntPtr hContainer, int bSignFlag, out ECCPUBLICKEYBLOB pBlob, ref UInt64 pulBlobLen);

	private delegate UInt64 ECCSignDataProc(IntPtr hContainer, byte[] pbDigest, UInt64 ulDigestLen, out ECCSIGNATUREBLOB pSignature);

	/// <summary>
	/// All twelve delegates are assigned only after a successful load.
	/// </summary>
	private WaitForDevEventProc waitForDevEvent;

	private OpenByNameProc connectDev;

	private CloseProc disConnectDev;

	private OpenChildProc openApplication;

	private CloseProc closeApplication;

	private VerifyPINProc verifyPIN;

	private OpenChildProc openContainer;

	private CloseProc closeContainer;

	private GetContainerTypeProc getContainerType;

	private ExportCertificateProc exportCertificate;

	private ExportPublicKeyProc exportPublicKey;

	private ECCSignDataProc eccSignData;

	public ShuttleCSP3000()
	{
		// Given a plain name, TryLoad applies the platform's prefix and suffix variations. Passing
		// null as the search path uses the default search for this assembly.
		if (!NativeLibrary.TryLoad("ShuttleCsp11_3000GM", typeof(ShuttleCSP3000).Assembly, null, out hModule))
		{
			return;
		}
		// GetExport throws EntryPointNotFoundException for a missing name. In that case the
		// constructor throws part way through binding, with hModule already set.
		waitForDevEvent = Bind<WaitForDevEventProc>("SKF_WaitForDevEvent");
		connectDev = Bind<OpenByNameProc>("SKF_ConnectDev");
		disConnectDev = Bind<CloseProc>("SKF_DisConnectDev");
		openApplication = Bind<OpenChildProc>("SKF_OpenApplication");
		closeApplication = Bind<CloseProc>("SKF_CloseApplication");
		verifyPIN = Bind<VerifyPINProc>("SKF_VerifyPIN");
		openContainer = Bind<OpenChildProc>("SKF_OpenContainer");
		closeContainer = Bind<CloseProc>("SKF_CloseContainer");
		getContainerType = Bind<GetContainerTypeProc>("SKF_GetContainerType");
		exportCertificate = Bind<ExportCertificateProc>("SKF_ExportCertificate");
		exportPublicKey = Bind<ExportPublicKeyProc>("SKF_ExportPublicKey");
		eccSignData = Bind<ECCSignDataProc>("SKF_ECCSignData");
	}

	private T Bind<T>(string name)
	{
		return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(hModule, name));
	}

	public void Unload()
	{
		// NativeLibrary.Free ignores a zero handle, so calling Unload after a failed load does
		// nothing.
		NativeLibrary.Free(hModule);
		hModule = IntPtr.Zero;
	}

	/// <summary>
	/// Hands the driver a buffer of pulDevNameLen bytes and gives back the name up to its NUL.
	/// </summary>
	public UInt64 SKF_WaitForDevEvent(ref string szDevName, ref UInt64 pulDevNameLen, ref UInt64 pulEvent)
	{
		// The buffer has exactly the size the caller passes in, so a length of zero means an empty
		// buffer. For example, with a 32-byte buffer holding "UKEY1" and a NUL, IndexOf gives 5
		// and the name is "UKEY1". When there is no NUL the whole buffer is decoded.
		byte[] name = new byte[pulDevNameLen];
		UInt64 ret = waitForDevEvent(name, ref pulDevNameLen, ref pulEvent);
		int len = Array.IndexOf(name, (byte)0);
		szDevName = Encoding.ASCII.GetString(name, 0, len < 0 ? name.Length : len);
		return ret;
	}

	public UInt64 SKF_ConnectDev(string szName, out IntPtr phDev)
	{
		return connectDev(szName, out phDev);
	}

	public UInt64 SKF_DisConnectDev(IntPtr hDev)
	{
		return disConnectDev(hDev);
	}

	public UInt64 SKF_OpenApplication(IntPtr hDev, string szAppName, out IntPtr phApplication)
	{
		return openApplication(hDev, szAppName, out phApplication);
	}

	public UInt64 SKF_CloseApplication(IntPtr hApplication)
	{
		return closeApplication(hApplication);
	}

	/// <summary>
	/// By SKF convention pulRetryCount comes back with the number of PIN tries left.
	/// </summary>
	public UInt64 SKF_VerifyPIN(IntPtr hApplication, UInt64 ulPINType, string szPIN, ref UInt64 pulRetryCount)
	{
		return verifyPIN(hApplication, ulPINType, szPIN, ref pulRetryCount);
	}

	public UInt64 SKF_OpenContainer(IntPtr hApplication, string szContainerName, out IntPtr phContainer)
	{
		return openContainer(hApplication, szContainerName, out phContainer);
	}

	public UInt64 SKF_CloseContainer(IntPtr hContainer)
	{
		return closeContainer(hContainer);
	}

	public UInt64 SKF_GetContainerType(IntPtr hContainer, ref UInt64 pulContainerType)
	{
		return getContainerType(hContainer, ref pulContainerType);
	}

	public UInt64 SKF_ExportCertificate(IntPtr hContainer, int bSignFlag, ref byte pbCert, ref UInt64 pulCertLen)
	{
		return exportCertificate(hContainer, bSignFlag, ref pbCert, ref pulCertLen);
	}

	public UInt64 SKF_ExportPublicKey(IntPtr hContainer, int bSignFlag, out ECCPUBLICKEYBLOB pBlob, ref UInt64 pulBlobLen)
	{
		return exportPublicKey(hContainer, bSignFlag, out pBlob, ref pulBlobLen);
	}

	public UInt64 SKF_ECCSignData(IntPtr hContainer, byte[] pbDigest, UInt64 ulDigestLen, out ECCSIGNATUREBLOB pSignature)
	{
		return eccSignData(hContainer, pbDigest, ulDigestLen, out pSignature);
	}
}
