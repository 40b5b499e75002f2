/*
 * Declares a COM-visible interface under a fixed GUID for initialising, stamping a PDF file,
 * stopping and setting up a hardware key, plus an enum naming four corners.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Com.SM;

namespace ElmeTra
{
    [ComVisibleAttribute(true)]
    [GuidAttribute("A31943FB-9EB8-4444-BDE2-B789276B201C")]
    public interface ElmeTraInterface
    {
        /// <summary>
        /// COM clients that bind late call members by these dispatch IDs, so renumbering them
        /// breaks those clients.
        /// </summary>
        [DispId(1)]
        int Init(string url, string username, string clientflag, string crtFile, string keyFile, out string error);

        [DispId(2)]
        int DoStampToFile(string strPDFFile, out string strError);

        [DispId(3)]
        void StopPDFStamp();

        [DispId(4)]
        int InitUKey(string strDeviceName, string strApplicationName, string strContainerName, string strPin1); 
    }

    public enum AlignType
    {
        LEFTBOTTOM = 1,
        LEFTTOP = 2,
        RIGHTBOTTOM = 3,
        RIGHTTOP = 4
    }
}
