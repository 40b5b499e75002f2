/*
 * Signs PDF files with visible seal images, placing one signature per stamp option on each
 * selected page and writing every signature as an incremental revision into a new temporary file
 * that the next stamp reads. Init loads a certificate and an optional PEM key from files, while
 * InitUKey opens a device, application and container through ShuttleCSP3000 and exports the
 * certificate from it. The stamping methods then use the chain, key, algorithm OID and container
 * handle these calls leave behind. Stamp options and page ranges come from a JSON file in the temp
 * folder, and per-page geometry from GetDocumentBaseInfo feeds CalcProperPos_iText5 to place each
 * seal. Progress text goes through SetStampPipeMessage into a static buffer that the
 * StampMessageProc thread writes to a named pipe, and StopPDFStamp and the device listener thread
 * set static flags that the stamping loops poll to abort.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Pipes;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.OpenSsl;

namespace ElmeTra
{
    /// <summary>
    /// The attributes register the class for COM under this ProgId and class id, and ComVisible
    /// exposes its public members to COM callers.
    /// </summary>
    [ProgId("ElmeTra.StamperManager"), Guid("F7F602F8-71AF-44F9-B343-09F00D93705F"), ComVisible(true)]
    public class StamperManager : ElmeTraInterface
    {
        // OID value for SM2 signature with SM3
        public static string OID_CERT_SIGNATURE_ALG_SM3SM2 = "1.2.156.10197.1.501";
        //签章参数
        String strURL = "";
        /// <summary>
        /// Saved by Init; when no device container is open, the SM2 branch of DoStampToFile passes
        /// the URL, user name and client flag to ServerSignature.
        /// </summary>
        String strUserName = "";
        String strClientFlag = "";
        /// <summary>
        /// PEM key path; when it is empty, Init skips key loading and pk keeps whatever an earlier
        /// call set.
        /// </summary>
        String strPriv = "";
        String strCrt = "";
        //UKEY参数
        IntPtr hDevHandle = IntPtr.Zero;
        /// <summary>
        /// InitUKey opens these in the order device, application, container, and UninitUKey closes
        /// them in reverse. Each goes back to IntPtr.Zero when released. A nonzero hContainer is
        /// what makes the SM2 branch of DoStampToFile sign through the device.
        /// </summary>
        IntPtr hAppHandle = IntPtr.Zero;
        IntPtr hContainer = IntPtr.Zero;
        //签章公共属性
        private int nPages;
        /// <summary>
        /// Holds only the signing certificate, as a single element, and is replaced by each
        /// successful Init or InitUKey.
        /// </summary>
        private X509Certificate[] chain;
        /// <summary>
        /// Private key from the PEM file, used only by the non-SM2 branch of DoStampToFile.
        /// </summary>
        private ICipherParameters pk;
        /// <summary>
        /// Visible area of each page, indexed from zero. It is the crop box mapped by RotateRect
        /// when the crop box has a nonzero size, and the rotated page size otherwise.
        /// </summary>
        private Rectangle[] pagesRect;
        /// <summary>
        /// Page rotation in degrees for each zero-based page index; it is passed to
        /// CalcProperPos_iText5.
        /// </summary>
        private int[] arrRotations;
        /// <summary>
        /// Static, so all instances in the process share one pipe, one writer thread, one event and
        /// one buffer. The first Init or InitUKey creates the pipe and the thread, and later calls
        /// reuse them.
        /// </summary>
        public static NamedPipeClientStream  clientStream = null;
        public static Thread stampMessageThread = null;
        /// <summary>
        /// Auto-reset, so each Set lets the writer thread make one pass and then block again.
        /// </summary>
        public static AutoResetEvent autoEvent = new AutoResetEvent(false);
        /// <summary>
        /// Serves both as the lock object and as the slot for one pending message; a zero first
        /// character means the writer has sent and cleared the previous one. It holds at most 2048
        /// UTF-16 characters, and a longer message makes GetBytes throw.
        /// </summary>
        public static byte[] byteStampMsg = new byte[4096];
        /// <summary>
        /// Set by StopPDFStamp and cleared by Init and InitUKey. The writer thread, the device
        /// listener and the abort checks in both stamping loops read it.
        /// </summary>
        public static bool bStop = false;//js端主动关闭标志
        /// <summary>
        /// Set by UKeyDeviceListenerThread and cleared by InitUKey, so a key put back in stamps
        /// again after InitUKey.
        /// </summary>
        public static bool bUkeyPullout = false;//ukey被拔出标志
        /// <summary>
        /// InitUKey starts a new listener only when none exists or the previous one has ended, so
        /// at most one thread watches the device.
        /// </summary>
        public static Thread ukeyDeviceListener = null;
        /// <summary>
        /// Filled as a side effect of GetStampInfosFromFile and sorted by start page. When it is
        /// empty, the stamping methods add one range covering all pages.
        /// </summary>
        private ArrayList arrPageRanges;
        //UKEY 签章属性
        private ShuttleCSP3000 ukeyInterface;
        /// <summary>
        /// Signature algorithm OID of the loaded certificate; DoStampToFile compares it with
        /// OID_CERT_SIGNATURE_ALG_SM3SM2 to pick the signing branch.
        /// </summary>
        private String algorithmOID = "";
        /// <summary>
        /// Names and PIN exactly as passed to InitUKey.
        /// </summary>
        private String strDevice = "";
        private String strApplication = "";
        private String strContainer = "";
        private String strPin = "";
        /// <summary>
        /// Background writer for the progress pipe. Each wake-up sends the whole 4096-byte buffer,
        /// trailing zeros included, and then clears it, under the buffer's lock; a message set in
        /// the meantime waits for the buffer to be cleared. The loop never exits, so the thread
        /// lives as long as the process.
        /// </summary>
        public static void StampMessageProc()
        {
            while (true)
            {
                // WaitOne without a timeout returns true only after a Set, so the lock statement
                // that forms this if's body runs once per Set. Several Set calls made before the
                // thread wakes collapse into a single pass, because the event is auto-reset.
                if (autoEvent.WaitOne())
                lock (byteStampMsg)
                {
                    // On stop, the pipe is closed and nulled instead of written, and the clear
                    // below discards any pending message. SetStampPipeMessage then stores nothing
                    // while clientStream is null, until the next Init or InitUKey connects again.
                    if (bStop)
                    {
                        if (clientStream != null)
                        {
                            clientStream.Close();
                            clientStream = null;
                        }
                    }
                    else if (clientStream != null)
                    {
                        // The reader on the other end receives fixed 4096-byte frames, each a
                        // UTF-16 message followed by zero padding.
                        clientStream.Write(byteStampMsg, 0, byteStampMsg.Length);
                    }
                    // Clearing the buffer and then calling PulseAll, still under the lock, is what
                    // lets a SetStampPipeMessage that is waiting for an empty buffer store its
                    // message.
                    Array.Clear(byteStampMsg, 0, byteStampMsg.Length);
                    Monitor.PulseAll(byteStampMsg);
                }
            }
        }
        //ukey device监听线程
        public static void UKeyDeviceListenerThread(Object param)
        {
            // param is the ShuttleCSP3000 that InitUKey passes to Start; the device name it holds
            // at start is the only one this thread watches.
            ShuttleCSP3000 ukeyInterface = param as ShuttleCSP3000;
            String strCurrentDevice = ukeyInterface.strDeviceName;
            // A 32-character buffer and its length go to SKF_WaitForDevEvent by reference, so both
            // are reset before each wait.
            String devName = new String(' ', 32);
            UInt64 ulNameLen = 32;
            UInt64 ulEvent = 0;
            while (true)
            {
                // The stop flag is checked only before each wait, so a stop request ends the
                // thread once the pending wait returns.
                if (bStop)
                {
                    return;
                }
                ulNameLen = 32;
                ulEvent = 0;
                ukeyInterface.SKF_WaitForDevEvent(ref devName, ref ulNameLen, ref ulEvent);
                Thread.Sleep(1000);
                // Only an event value of 2 whose name equals the watched device ends the loop;
                // other events and other devices keep it waiting. The SM2 branches check the flag
                // set after the loop before and after each signature.
                if ((strCurrentDevice == devName) && (ulEvent == 2))
                    break;
            }
            bUkeyPullout = true;
        }
        /// <summary>
        /// Runs when the collector finalizes the object and releases any open device handles and
        /// the module through UninitUKey. If UninitUKey was called explicitly before that, the
        /// handles are already zeroed, so they aren't closed twice.
        /// </summary>
        ~StamperManager()
        {
            UninitUKey();
        }
        /// <summary>
        /// Returns 1 on success, 0 when the key file yields no key pair, -1 when the pair has no
        /// private key, and -2 when the certificate file parses to nothing; error is empty only on
        /// success. Each successful call replaces chain and algorithmOID. The pipe and the writer
        /// thread are set up here if no earlier call did so.
        /// </summary>
        public virtual int Init(string url, string username, string clientflag,string crtFile,string keyFile, out string error)
        {
            strURL = url;
            strUserName = username;
            strClientFlag = clientflag;
            strCrt = crtFile;
            strPriv = keyFile;
            // Connect without a timeout blocks until a server on the local machine opens the pipe
            // named stamppdfnamedpipe, so Init doesn't return before that happens.
            if (clientStream == null)
            {
                clientStream = new NamedPipeClientStream("stamppdfnamedpipe");
                clientStream.Connect();
            }
            if (stampMessageThread == null)
            {
                stampMessageThread = new Thread(StamperManager.StampMessageProc);
                stampMessageThread.Start();
            }
            //设置签章参数
            bStop = false;
            // The stop flag has just been cleared, so a StopPDFStamp left over from an earlier run
            // doesn't abort this one.
            if (strPriv != "")
            {
                //从文件加载签章证书和密钥
                using TextReader keyTr = new StreamReader(strPriv);
                PemReader pemReader = new PemReader(keyTr);
                // ReadObject returns whatever PEM object comes first; anything other than a key
                // pair, such as a certificate, makes the as-cast yield null.
                AsymmetricCipherKeyPair kp = pemReader.ReadObject() as AsymmetricCipherKeyPair;
                if (kp == null)
                {
                    error = "解析密钥失败";
                    return 0;
                }
                pk = kp.Private;
                if (pk == null)
                {
                    error = "获取的密钥的私钥为空";
                    return -1;
                }
            }
            X509CertificateParser cp = new X509CertificateParser();
            // The certificate file is read whole into memory before it is parsed.
            X509Certificate cert = cp.ReadCertificate(File.ReadAllBytes(strCrt));
            if (cert == null)
            {
                error = "解析证书失败";
                return -2;
            }
            // The OID is the algorithm the certificate itself is signed with. DoStampToFile uses
            // it to choose between the SHA-256 path with pk and the SM2 path.
            algorithmOID = cert.SigAlgOid;
            chain = new X509Certificate[1];
            chain[0] = cert;
            error = "";
            return 1;
        }
        /// <summary>
        /// Returns 0 on success, -1 when hModule is zero, -2 when the exported bytes hold no
        /// certificate, and otherwise the nonzero status of the failing SKF call cast to int. On
        /// success, the device, application and container handles stay open for DoStampToFileByUKey
        /// and for the SM2 branch of DoStampToFile, and a listener thread watches the device.
        /// </summary>
        public int InitUKey(string strDeviceName,string strApplicationName,string strContainerName,string strPin1)
        {
            strDevice = strDeviceName;
            strApplication = strApplicationName;
            strContainer = strContainerName;
            strPin = strPin1;
            //从专用设备中读取签章证书
            if (clientStream == null)
            {
                clientStream = new NamedPipeClientStream("stamppdfnamedpipe");
                clientStream.Connect();
            }
            if (stampMessageThread == null)
            {
                stampMessageThread = new Thread(StamperManager.StampMessageProc);
                stampMessageThread.Start();
            }
            //设置签章参数
            bStop = false;
            // The ShuttleCSP3000 object is created once per instance, so a later call reuses it
            // with the device name recorded the first time, even when strDeviceName differs.
            if (ukeyInterface == null)
            {
                ukeyInterface = new ShuttleCSP3000();
                ukeyInterface.strDeviceName = strDeviceName;
            }
            // A zero hModule stops the call before any device operation, leaving all handles zero.
            if (ukeyInterface.hModule == IntPtr.Zero)
            {
                return -1;
            }
            //连接设备
            UInt64 ret = ukeyInterface.SKF_ConnectDev(strDeviceName, out hDevHandle);
            if (ret != 0)
            {
                return (int)ret;
            }
            //打开应用
            ret = ukeyInterface.SKF_OpenApplication(hDevHandle, strApplicationName, out hAppHandle);
            // Each failure closes what the earlier steps opened, newest first, and zeroes those
            // handles, so UninitUKey has nothing left to release twice.
            if (ret != 0)
            {
                ukeyInterface.SKF_DisConnectDev(hDevHandle);
                hDevHandle = IntPtr.Zero;
                return (int)ret;
            }
            //验证口令
            UInt64 retryTimes = 0;
            // The PIN type argument 1 and strPin go to the application handle; retryTimes is
            // passed by reference for the call to fill but isn't read here.
            ret = ukeyInterface.SKF_VerifyPIN(hAppHandle, 1, strPin, ref retryTimes);
            // Any nonzero status counts as a failed PIN check, as with the other steps.
            if (ret > 0)
            {
                ukeyInterface.SKF_CloseApplication(hAppHandle);
                ukeyInterface.SKF_DisConnectDev(hDevHandle);
                hAppHandle = IntPtr.Zero;
                hDevHandle = IntPtr.Zero;
                return (int)ret;
            }
            //读取签章证书
            ret = ukeyInterface.SKF_OpenContainer(hAppHandle, strContainerName, out hContainer);
            if (ret != 0)
            {
                ukeyInterface.SKF_CloseApplication(hAppHandle);
                ukeyInterface.SKF_DisConnectDev(hDevHandle);
                hAppHandle = IntPtr.Zero;
                hDevHandle = IntPtr.Zero;
                return (int)ret;
            }
            //导出签章证书
            UInt64 ulSignFlag = 2;
            // ulSignFlag starts at 2 and is overwritten by the container type read from the
            // device; that value then goes to SKF_ExportCertificate as its flag argument.
            ukeyInterface.SKF_GetContainerType(hContainer, ref ulSignFlag);
            // A 2048-byte buffer is offered with its size passed by reference. The parser then
            // receives the whole array, with unused bytes left at zero.
            UInt64 ulCertLen = 2048;
            byte[] certBytes = new byte[ulCertLen];
            ret = ukeyInterface.SKF_ExportCertificate(hContainer, (int)ulSignFlag, ref certBytes[0], ref ulCertLen);
            if (ret != 0)
            {
                ukeyInterface.SKF_CloseApplication(hAppHandle);
                ukeyInterface.SKF_DisConnectDev(hDevHandle);
                ukeyInterface.SKF_CloseContainer(hContainer);
                hContainer = IntPtr.Zero;
                hAppHandle = IntPtr.Zero;
                hDevHandle = IntPtr.Zero;
                return (int)ret;
            }
            X509CertificateParser sigCertificateParser = new X509CertificateParser();
            X509Certificate sigCert = sigCertificateParser.ReadCertificate(certBytes);
            if (sigCert == null)
            {
                return -2;
            }
            algorithmOID = sigCert.SigAlgOid;
            chain = new X509Certificate[1];
            chain[0] = sigCert;
            // The listener starts only after the certificate has loaded, and it receives this
            // instance's ShuttleCSP3000.
            if (ukeyDeviceListener == null || !ukeyDeviceListener.IsAlive)
            {
                ukeyDeviceListener = new Thread(StamperManager.UKeyDeviceListenerThread);
                ukeyDeviceListener.Start(ukeyInterface);
            }
            bUkeyPullout = false;
            return 0;
        }
        /// <summary>
        /// Closes the container, application and device in reverse of their opening order and then
        /// unloads the module; it does nothing when there is no interface or no module. Each handle
        /// is zeroed after closing, so a second call, such as the one from the finalizer, closes
        /// nothing again.
        /// </summary>
        public void UninitUKey()
        {
            if (ukeyInterface != null && ukeyInterface.hModule != IntPtr.Zero)
            {
                if (hContainer != IntPtr.Zero)
                {
                    ukeyInterface.SKF_CloseContainer(hContainer);
                    hContainer = IntPtr.Zero;
                }
                if (hAppHandle != IntPtr.Zero)
                {
                    ukeyInterface.SKF_CloseApplication(hAppHandle);
                    hAppHandle = IntPtr.Zero;
                }
                if (hDevHandle != IntPtr.Zero)
                {
                    ukeyInterface.SKF_DisConnectDev(hDevHandle);
                    hDevHandle = IntPtr.Zero;
                }
                ukeyInterface.Unload();
            }
        }
        /// <summary>
        /// Scans each indirect object number from 1 up to the highest and returns true at the first
        /// dictionary whose /Type is /Sig; unused numbers give null and are skipped. PdfName prints
        /// with its leading slash, which is why the text compared is "/Sig". Example: an XrefSize
        /// of 40 checks objects 1 through 39.
        /// </summary>
        private bool IsSigned(PdfReader reader)
        {
            // The highest object number; object 0 is never in use.
            int count = reader.XrefSize - 1;
            for (int i = 1; i <= count; i++)
            {
                PdfObject obj = reader.GetPdfObject(i);
                if (obj != null && obj.IsDictionary())
                {
                    PdfDictionary dict = obj as PdfDictionary;
                    PdfObject obj1 = dict.Get(new PdfName("Type"));
                    if (obj1 != null && obj1.ToString() == "/Sig")
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns 1 after refilling nPages, pagesRect and arrRotations from the reader, or 0 for a
        /// null reader, leaving those fields as they were. iText numbers pages from 1, so array
        /// index i describes page i + 1.
        /// </summary>
        private int GetDocumentBaseInfo(PdfReader reader)
        {
            int ret = 0;
            if (reader != null)
            {
                nPages = reader.NumberOfPages;
                pagesRect = new Rectangle[nPages];
                arrRotations = new int[nPages];
                for (int i = 0; i < nPages; i++)
                {
                    int rotation = reader.GetPageRotation(i + 1);
                    Rectangle cropRect = reader.GetCropBox(i + 1);
                    Rectangle pageRect = reader.GetPageSizeWithRotation(i + 1);//这个大小才是真正的显示区域的大小
                    // A crop box with zero width or height counts as absent, and the rotated page
                    // size is used as it is.
                    pagesRect[i] = ((cropRect != null && cropRect.Width != 0 && cropRect.Height != 0) ? RotateRect(pageRect, cropRect, rotation) : pageRect);
                    arrRotations[i] = rotation;
                }
                ret = 1;
            }
            return ret;
        }
        /// <summary>
        /// Maps the crop box into the coordinates of the rotated page for 0, 90, 180 and 270
        /// degrees, and returns null for any other rotation; pageRect is the already rotated page
        /// size. Example at 90 with page 0 0 595 842, so pageRect 0 0 842 595, and crop box 10 20
        /// 585 822 (width 575, height 802): left 20, bottom 595 - 585 = 10, right 20 + 802 = 822,
        /// top 10 + 575 = 585.
        /// </summary>
        private Rectangle RotateRect(Rectangle pageRect, Rectangle cropRect, int nRotation)
        {
            Rectangle ret = null;
            float width = cropRect.Width;
            float height = cropRect.Height;
            if (nRotation == 0)
            {
                return cropRect;
            }
            if (nRotation == 90)
            {
                ret = new Rectangle(cropRect.Bottom, pageRect.Top - cropRect.Right, cropRect.Bottom + height, pageRect.Top - cropRect.Right + width);
            }
            if (nRotation == 180)
            {
                // At 180 the box is mirrored in both axes. Its new left is the page's right minus
                // the crop's right, its new bottom is the page's top minus the crop's top, and its
                // size stays width by height.
                ret = new Rectangle(pageRect.Right - cropRect.Right, pageRect.Top - cropRect.Top, pageRect.Right - cropRect.Right + width, pageRect.Top - cropRect.Top + height);
            }
            if (nRotation == 270)
            {
                // At 270 the page's right minus the crop's top gives the new left, and the crop
                // box's left and right become its bottom and top.
                ret = new Rectangle(pageRect.Right - cropRect.Top, cropRect.Left, pageRect.Right - cropRect.Top + height, cropRect.Right);
            }
            return ret;
        }
        /// <summary>
        /// Computes a seal box in integer coordinates measured from zero, where LeftTop holds the
        /// left x and top y and RightBottom holds the right x and bottom y. At 0 and 180 the
        /// offsets run along width and height. At 90 and 270, x runs along the page height with the
        /// image height, and y along the page width with the image width. Example at 0, LEFTTOP,
        /// page 595 by 842, image 113 by 113, offsets 20 and 30: left 20, right 133, top 812,
        /// bottom 699.
        /// </summary>
        private Rectangle CalcProperPos(Rectangle pageRect, int nImgWidth, int nImgHeight, AlignType alignType, int xOffset, int yOffset, int nRotate)
        {
            Rectangle ret = new Rectangle(0, 0, 0, 0);
            // Page sizes are cut to whole points, so 595.3 becomes 595.
            int nPageWidth = (int)pageRect.Width;
            int nPageHeight = (int)pageRect.Height;
            int nLeftTopX = 0;
            int nLeftTopY = 0;
            int nRightBottomX = 0;
            int nRightBottomY = 0;
            if (nRotate == 0)
            {
                if (alignType == AlignType.LEFTBOTTOM)
                {
                    nLeftTopX = xOffset;
                    nRightBottomY = yOffset;
                    nRightBottomX = nLeftTopX + nImgWidth;
                    nLeftTopY = nRightBottomY + nImgHeight;
                }
                else if (alignType == AlignType.LEFTTOP)
                {
                    nLeftTopX = xOffset;
                    nRightBottomX = nLeftTopX + nImgWidth;
                    nLeftTopY = nPageHeight - yOffset;
                    nRightBottomY = nLeftTopY - nImgHeight;
                }
                else if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nRightBottomX = nPageWidth - xOffset;
                    nLeftTopX = nRightBottomX - nImgWidth;
                    nRightBottomY = yOffset;
                    nLeftTopY = nRightBottomY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTTOP)
                {
                    nRightBottomX = nPageWidth - xOffset;
                    nLeftTopX = nRightBottomX - nImgWidth;
                    nLeftTopY = nPageHeight - yOffset;
                    nRightBottomY = nLeftTopY - nImgHeight;
                }
                else
                {
                    return ret;
                }
            }
            else if (nRotate == 90)
            {
                // At 90, an alignType not listed here leaves all four corners zero and goes on to
                // the clamping, unlike the early return at 0 and 180.
                if (alignType == AlignType.LEFTBOTTOM)
                {
                    nLeftTopX = nPageHeight - yOffset - nImgHeight;
                    nRightBottomY = xOffset;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
                else if (alignType == AlignType.LEFTTOP)
                {
                    nLeftTopX = yOffset;
                    nRightBottomY = xOffset;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
                else if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nLeftTopX = nPageHeight - yOffset - nImgHeight;
                    nRightBottomY = nPageWidth - xOffset - nImgWidth;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
                else if (alignType == AlignType.RIGHTTOP)
                {
                    nLeftTopX = yOffset;
                    nRightBottomY = nPageWidth - xOffset - nImgWidth;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
            }
            else if (nRotate == 180)
            {
                // At 180 the alignments trade formulas with their opposites at 0. RIGHTTOP uses
                // the LEFTBOTTOM formulas, RIGHTBOTTOM those of LEFTTOP, LEFTTOP those of
                // RIGHTBOTTOM, and LEFTBOTTOM those of RIGHTTOP.
                if (alignType == AlignType.RIGHTTOP)
                {
                    nLeftTopX = xOffset;
                    nRightBottomY = yOffset;
                    nRightBottomX = nLeftTopX + nImgWidth;
                    nLeftTopY = nRightBottomY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nLeftTopX = xOffset;
                    nRightBottomX = nLeftTopX + nImgWidth;
                    nLeftTopY = nPageHeight - yOffset;
                    nRightBottomY = nLeftTopY - nImgHeight;
                }
                else if (alignType == AlignType.LEFTTOP)
                {
                    nRightBottomX = nPageWidth - xOffset;
                    nLeftTopX = nRightBottomX - nImgWidth;
                    nRightBottomY = yOffset;
                    nLeftTopY = nRightBottomY + nImgHeight;
                }
                else if (alignType == AlignType.LEFTBOTTOM)
                {
                    nRightBottomX = nPageWidth - xOffset;
                    nLeftTopX = nRightBottomX - nImgWidth;
                    nLeftTopY = nPageHeight - yOffset;
                    nRightBottomY = nLeftTopY - nImgHeight;
                }
                else
                {
                    return ret;
                }
            }
            else if (nRotate == 270)
            {
                // At 270, RIGHTTOP takes the 90-degree LEFTBOTTOM formulas, RIGHTBOTTOM those of
                // LEFTTOP, LEFTTOP those of RIGHTBOTTOM, and LEFTBOTTOM those of RIGHTTOP.
                if (alignType == AlignType.RIGHTTOP)
                {
                    nLeftTopX = nPageHeight - yOffset - nImgHeight;
                    nRightBottomY = xOffset;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
                else if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nLeftTopX = yOffset;
                    nRightBottomY = xOffset;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
                else if (alignType == AlignType.LEFTTOP)
                {
                    nLeftTopX = nPageHeight - yOffset - nImgHeight;
                    nRightBottomY = nPageWidth - xOffset - nImgWidth;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
                else if (alignType == AlignType.LEFTBOTTOM)
                {
                    nLeftTopX = yOffset;
                    nRightBottomY = nPageWidth - xOffset - nImgWidth;
                    nRightBottomX = nLeftTopX + nImgHeight;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
            }
            // Moves the box back inside the page while keeping its size. The near edge is checked
            // before the far edge, so a box wider or taller than the page ends up flush with the
            // far edge and extends below zero. For 90 and 270, the page's height bounds x and its
            // width bounds y.
            if ((nRotate == 0) || (nRotate == 180))
            {
                if (nLeftTopX < 0)
                {
                    nLeftTopX = 0;
                    nRightBottomX = nLeftTopX + nImgWidth;
                }
                if (nRightBottomX > nPageWidth)
                {
                    nRightBottomX = nPageWidth;
                    nLeftTopX = nRightBottomX - nImgWidth;
                }
                if (nRightBottomY < 0)
                {
                    nRightBottomY = 0;
                    nLeftTopY = nRightBottomY + nImgHeight;
                }
                if (nLeftTopY >= nPageHeight)
                {
                    nLeftTopY = nPageHeight;
                    nRightBottomY = nLeftTopY - nImgHeight;
                }
            }
            else if ((nRotate == 90) || (nRotate == 270))
            {
                if (nLeftTopX < 0)
                {
                    nLeftTopX = 0;
                    nRightBottomX = nLeftTopX + nImgHeight;
                }
                if (nRightBottomX > nPageHeight)
                {
                    nRightBottomX = nPageHeight;
                    nLeftTopX = nRightBottomX - nImgHeight;
                }
                if (nRightBottomY < 0)
                {
                    nRightBottomY = 0;
                    nLeftTopY = nRightBottomY + nImgWidth;
                }
                if (nLeftTopY >= nPageWidth)
                {
                    nLeftTopY = nPageWidth;
                    nRightBottomY = nLeftTopY - nImgWidth;
                }
            }
            // A rotation other than the four named reaches this point with all corners zero and no
            // clamping, giving an empty rectangle.
            ret.Left = nLeftTopX;
            ret.Right = nRightBottomX;
            ret.Top = nLeftTopY;
            ret.Bottom = nRightBottomY;
            return ret;

        }
        /// <summary>
        /// Places a seal box of nImgWidth by nImgHeight points in pageRect's own user space. The
        /// box is offset by xOffset from the left or right edge and by yOffset from the bottom or
        /// top edge, as alignType names. Left and Bottom are added so that a crop box not at the
        /// origin still works. At 90, 180 and 270, every listed alignment gives the same corners as
        /// at 0, since GetDocumentBaseInfo already applied the rotation to pageRect. Example:
        /// pageRect 0 0 595 842, RIGHTTOP, 113 by 57, offsets 20 and 30: left 462, right 575,
        /// bottom 755, top 812.
        /// </summary>
        private Rectangle CalcProperPos_iText5(Rectangle pageRect, int nImgWidth, int nImgHeight, AlignType alignType, int xOffset, int yOffset, int nRotate)
        {
            Rectangle ret = new Rectangle(0, 0, 0, 0);
            float nPageWidth = pageRect.Width;
            float nPageHeight = pageRect.Height;
            float nMinX = pageRect.Left;
            float nMinY = pageRect.Bottom;
            float nMaxY = pageRect.Top;
            float nMaxX = pageRect.Right;
            float nLeftDownX = 0;
            float nLeftDownY = 0;
            float nRightUpX = 0;
            float nRightUpY = 0;
            if (nRotate == 0)
            {
                if (alignType == AlignType.LEFTBOTTOM)
                {
                    nLeftDownX = xOffset + nMinX;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.LEFTTOP)
                {
                    nLeftDownX = xOffset + nMinX;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nMaxY - yOffset;
                    nLeftDownY = nRightUpY - nImgHeight;
                }
                else if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nRightUpX = nMaxX - xOffset;
                    nLeftDownX = nRightUpX - nImgWidth;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTTOP)
                {
                    nRightUpX = nMaxX - xOffset;
                    nLeftDownX = nRightUpX - nImgWidth;
                    nRightUpY = nMaxY - yOffset;
                    nLeftDownY = nRightUpY - nImgHeight;
                }
                else
                {
                    return ret;
                }
            }
            else if (nRotate == 90)
            {
                // At 90, as at 270, an alignType not listed here skips the early return and
                // reaches the clamping with all corners zero, instead of returning the empty
                // rectangle.
                if (alignType == AlignType.LEFTTOP)
                {
                    nLeftDownX = xOffset + nMinX;
                    nLeftDownY = nMaxY - yOffset - nImgHeight;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTTOP)
                {
                    nLeftDownX = nMaxX - xOffset - nImgWidth;
                    nLeftDownY = nMaxY - yOffset - nImgHeight;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nLeftDownX = nMaxX - xOffset - nImgWidth;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.LEFTBOTTOM)
                {
                    nLeftDownX = xOffset + nMinX;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
            }
            else if (nRotate == 180)
            {
                if (alignType == AlignType.LEFTTOP)
                {
                    nLeftDownX = xOffset + nMinX;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nMaxY - yOffset;
                    nLeftDownY = nRightUpY - nImgHeight;
                }
                else if (alignType == AlignType.LEFTBOTTOM)
                {
                    nLeftDownX = xOffset + nMinX;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nRightUpX = nMaxX - xOffset;
                    nLeftDownX = nRightUpX - nImgWidth;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTTOP)
                {
                    nRightUpX = nMaxX - xOffset;
                    nLeftDownX = nRightUpX - nImgWidth;
                    nRightUpY = nMaxY - yOffset;
                    nLeftDownY = nRightUpY - nImgHeight;
                }
                else
                {
                    return ret;
                }
            }
            else if (nRotate == 270)
            {
                if (alignType == AlignType.RIGHTBOTTOM)
                {
                    nLeftDownX = nMaxX - xOffset - nImgWidth;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.LEFTBOTTOM)
                {
                    nLeftDownX = xOffset + nMinX;
                    nLeftDownY = yOffset + nMinY;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.RIGHTTOP)
                {
                    nLeftDownX = nMaxX - xOffset - nImgWidth;
                    nLeftDownY = nMaxY - yOffset - nImgHeight;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
                else if (alignType == AlignType.LEFTTOP)
                {
                    nLeftDownX = xOffset + nMinX;
                    nLeftDownY = nMaxY - yOffset - nImgHeight;
                    nRightUpX = nLeftDownX + nImgWidth;
                    nRightUpY = nLeftDownY + nImgHeight;
                }
            }
            // Clamps the box against the rectangle's own edges, checking the lower edges first. A
            // box larger than the page therefore ends flush with the top or right edge.
            if (nLeftDownX < nMinX)
            {
                nLeftDownX = nMinX;
                nRightUpX = nLeftDownX + nImgWidth;
            }
            if (nRightUpX > nMaxX)
            {
                nRightUpX = nMaxX;
                nLeftDownX = nRightUpX - nImgWidth;
            }
            if (nLeftDownY < nMinY)
            {
                nLeftDownY = nMinY;
                nRightUpY = nLeftDownY + nImgHeight;
            }
            if (nRightUpY >= nMaxY)
            {
                nRightUpY = nMaxY;
                nLeftDownY = nRightUpY - nImgHeight;
            }
            // A rotation other than the four named skips every branch and arrives here after the
            // clamping of its all-zero corners.
            ret.Left = nLeftDownX;
            ret.Right = nRightUpX;
            ret.Top = nRightUpY;
            ret.Bottom = nLeftDownY;
            return ret;
        }
        //接口方法实现
        public int DoStampToFile(String strPDFFile, out string strError)
        {
            strError = "";
            String tmpDir = System.IO.Path.GetTempPath();
            tmpDir += "\\";
            int ret = 1;
            //获取签章参数
            ArrayList stampInfos = GetStampInfosFromFile();
            if (stampInfos.Count <= 0)
            {
                strError = "没有获取到签章选项";
                return 0;
            }
            //开始签章
            String csPdfFile = strPDFFile;
            String csTmpPdfFile = "";
            PdfStamper stamper = null;
            FileStream os = null;
            PdfReader reader = null;
            try
            {
                reader = new PdfReader(strPDFFile);
                if (GetDocumentBaseInfo(reader) != 1)
                {
                    strError = "解析文档失败";
                    return 0;
                }
                // An empty range list means every page of the document.
                if(arrPageRanges.Count==0)
                {
                    PageRange all = new PageRange(1, nPages);
                    arrPageRanges.Add(all);
                }
                int nRanges = arrPageRanges.Count;
                for(int i=0;i<nRanges;++i)
                {
                    PageRange pr = arrPageRanges[i] as PageRange;
                    // Ranges are 1-based and inclusive, while j is a 0-based page index, so the
                    // range 3-5 gives j = 2, 3 and 4.
                    int nSPage = pr.GetStartPage() - 1;
                    int nEPage = pr.GetEndPage();
                    for (int j = nSPage; j < nEPage; ++j)
                    {
                        // Pages past the end of the document are skipped without error.
                        if (j < nPages)
                        {
                            // Each abort path deletes the newest chain file, which is never the
                            // caller's PDF, and reports the stop on the pipe.
                            if (bStop == true)
                            {
                                if (csPdfFile != strPDFFile)
                                    File.Delete(csPdfFile);
                                if (csTmpPdfFile != "")
                                    File.Delete(csTmpPdfFile);
                                SetStampPipeMessage("签章操作被终止");
                                return -1;
                            }
                            SetStampPipeMessage("正在对第" + (j + 1) + "页进行签章");
                            Rectangle pageRect = pagesRect[j];
                            int nRotation = arrRotations[j];
                            for (int k = 0; k < stampInfos.Count; k++)
                            {
                                if (bStop == true)
                                {
                                    if (csPdfFile != strPDFFile)
                                        File.Delete(csPdfFile);
                                    SetStampPipeMessage("签章操作被终止");
                                    return -1;
                                }
                                SetStampPipeMessage("正在对文件" + strPDFFile + "第" + (j + 1) + "页进行第" + (k + 1) + "个签章");
                                StampOption stampInfo = stampInfos[k] as StampOption;
                                // A fresh random name is used for every stamp, and this file
                                // becomes the input of the next stamp.
                                String csPdfTmpFile = tmpDir;
                                csPdfTmpFile += System.IO.Path.GetRandomFileName();
                                // Converts the width and height from the parameter file from
                                // millimetres to PDF points (72 per inch, 25.4 mm per inch).
                                // Example: 40 mm becomes 113.39 and is rounded to 113 points.
                                double dWidth = 72 * stampInfo.dWidth / 25.4;
                                double dHeight = 72 * stampInfo.dHeight / 25.4;
                                int nImgWidth = Convert.ToInt32(dWidth);
                                int nImgHeight = Convert.ToInt32(dHeight);
                                // A certificate with any other signature algorithm signs with pk
                                // and SHA-256 through iText's standard classes; the SM3-with-SM2
                                // OID selects the SM2 classes.
                                if (this.algorithmOID != OID_CERT_SIGNATURE_ALG_SM3SM2)
                                {
                                    os = new FileStream(csPdfTmpFile, FileMode.Create);
                                    // The final true opens the stamper in append mode, so earlier
                                    // revisions and their signatures stay untouched. The '\0'
                                    // argument keeps the input's PDF version, and the null temp
                                    // file keeps the work in memory.
                                    stamper = PdfStamper.CreateSignature(reader, os, '\0', null, true);
                                    PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                                    appearance.Acro6Layers = true;
                                    appearance.Location = "Example Seal Office";
                                    appearance.Reason = "";
                                    Rectangle rect = CalcProperPos_iText5(pageRect, nImgWidth, nImgHeight, stampInfo.alignType, stampInfo.x, stampInfo.y, nRotation);//iTextSharp 获取的页面范围已经剔除了页面旋转的影响
                                    // iText numbers pages from 1, and a null field name lets iText
                                    // generate a field name.
                                    appearance.SetVisibleSignature(rect, j + 1, null);
                                    appearance.Layer2Text = "";
                                    appearance.Image = stampInfo.imgData;
                                    appearance.CertificationLevel = PdfSignatureAppearance.NOT_CERTIFIED;
                                    // An estimated size of 0 leaves the reserved signature space
                                    // to iText's default, and the signature is written as a
                                    // detached CAdES signature.
                                    IExternalSignature pks = new PrivateKeySignature(pk, "SHA-256");
                                    MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.CADES);
                                    stamper.Close();
                                    stamper = null;
                                    // A stop noticed after signing returns before this stamp's
                                    // output is copied anywhere, so the caller's file is left
                                    // unchanged.
                                    if (bStop == true)
                                    {
                                        //终止签章操作
                                        if (csPdfFile != strPDFFile)
                                            File.Delete(csPdfFile);
                                        SetStampPipeMessage("签章操作被终止");
                                        reader.Close();
                                        return -1;
                                    }
                                }
                                else//国密算法
                                {
                                    // This check runs before the output file is created, so an
                                    // abort here leaves no new temp file.
                                    if((bStop == true)||(bUkeyPullout == true))
                                    {
                                        //终止签章操作
                                        if (csPdfFile != strPDFFile)
                                            File.Delete(csPdfFile);
                                        if(bUkeyPullout == true)
                                            SetStampPipeMessage("UKEY被拔出");
                                        else
                                            SetStampPipeMessage("签章操作被终止");
                                        reader.Close();
                                        return -1;
                                    }
                                    os = new FileStream(csPdfTmpFile, FileMode.Create);
                                    // Called with the same arguments as CreateSignature above,
                                    // including append mode.
                                    stamper = PdfStamper.CreateSM2Signature(reader, os, '\0', null, true);
                                    PdfSM2SignatureAppearance appearance = stamper.SM2SignatureAppearance;
                                    appearance.SetLocation("Example Seal Office");
                                    Rectangle rect = CalcProperPos_iText5(pageRect, nImgWidth, nImgHeight, stampInfo.alignType, stampInfo.x, stampInfo.y, nRotation);//iTextSharp 获取的页面范围已经剔除了页面旋转的影响
                                    appearance.SetVisibleSignature(rect, j + 1, null);
                                    appearance.SetLayer2Text("");
                                    appearance.SetImage(stampInfo.imgData);
                                    appearance.SetCertificationLevel(PdfSignatureAppearance.NOT_CERTIFIED);
                                    IExternalSignature pks;
                                    // An open container routes signing to the device through
                                    // SM2UKeySignature. Without one, ServerSignature is built from
                                    // the URL, user name and client flag saved by Init, and set to
                                    // SM3withSM2.
                                    if (hContainer != IntPtr.Zero)
                                    {
                                        SM2UKeySignature uKeypks = new SM2UKeySignature();
                                        uKeypks.SetUKeyInfo(ref ukeyInterface, hContainer);
                                        pks = uKeypks;
                                    }
                                    else
                                    {
                                        ServerSignature serverPks = new ServerSignature(strURL, strUserName, strClientFlag);
                                        serverPks.SetHashAlgorithm("SM3withSM2");
                                        pks = serverPks;
                                    }
                                    // A stop or pull-out that arrived while the signer was being
                                    // built is caught here, before the signature is computed.
                                    if ((bStop == true) || (bUkeyPullout == true))
                                    {
                                        //终止签章操作
                                        if (csPdfFile != strPDFFile)
                                            File.Delete(csPdfFile);
                                        if (bUkeyPullout == true)
                                            SetStampPipeMessage("UKEY被拔出");
                                        else
                                            SetStampPipeMessage("签章操作被终止");
                                        reader.Close();
                                        // Not signed yet, so the stamper can't be closed; the finally block skips it.
                                        stamper = null;
                                        return -1;
                                    }
                                    // The signing, through either the device or the server,
                                    // happens inside this call, which is why the flags are checked
                                    // again right after it.
                                    MakeSM2Signature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.CADES);
                                    stamper.Close();
                                    stamper = null;
                                    if ((bStop == true) || (bUkeyPullout == true))
                                    {
                                        //终止签章操作
                                        if (csPdfFile != strPDFFile)
                                            File.Delete(csPdfFile);
                                        if (bUkeyPullout == true)
                                            SetStampPipeMessage("UKEY被拔出");
                                        else
                                            SetStampPipeMessage("签章操作被终止");
                                        reader.Close();
                                        return -1;
                                    }
                                }
                                SetStampPipeMessage("对文件" + strPDFFile + "第" + (j + 1) + "页进行第" + (k + 1) + "个签章已完成");
                                // The reader must be closed before the previous file is deleted,
                                // because it still holds that file open. On the first pass
                                // csPdfFile is the caller's own PDF, which is kept; the final
                                // result is copied back to that path at the end.
                                reader.Close();
                                if (csPdfFile != strPDFFile)
                                    File.Delete(csPdfFile);
                                // A new reader opens on the file just written only while another
                                // stamp remains, either in a later range, on a later page or on the
                                // last page. After the final stamp the reader stays closed, which
                                // is why the later Close calls find nothing open.
                                if ((i < (nRanges - 1)) || (j < (nPages - 1)) || ((j == (nPages - 1)) && (k < (stampInfos.Count - 1))))
                                    reader = new PdfReader(csPdfTmpFile);
                                csPdfFile = csPdfTmpFile;
                            }
                        }
                    }
                }
                // The caller's file is overwritten only here, after every stamp has succeeded, and
                // this last file carries the signatures of all the stamps.
                File.Copy(csPdfFile, strPDFFile, true);
                ret = 1;
            }
            catch (DocumentException de)
            {
                ret = 0;
                strError = "对文件"+strPDFFile+"签章出现异常:"+de.Message;
                SetStampPipeMessage(strError);
            }
            catch (System.IO.IOException ioe)
            {
                ret = 0;
                strError = "对文件" + strPDFFile + "签章出现异常:" + ioe.Message;
                SetStampPipeMessage(strError);
            }
            catch (Exception e)
            {
                ret = 0;
                strError = "对文件" + strPDFFile + "签章出现异常:" + e.Message;
                SetStampPipeMessage(strError);
            }
            finally
            {
                // Runs on every exit, including the returns inside the loops, and closes whichever
                // stamper, reader and stream are still open.
                if (stamper != null)
                {
                    stamper.Close();
                    stamper = null;
                }
                if (reader != null)
                {
                    reader.Close();
                }
                if (os != null)
                    os.Close();
                // Deletes the newest file of the chain; the caller's original PDF is never
                // deleted, so a failure leaves it as it was.
                if (csPdfFile != strPDFFile)
                    File.Delete(csPdfFile);
            }
            return ret;
        }
        /// <summary>
        /// Waits until the writer thread has sent and cleared the previous message, then encodes
        /// this one as UTF-16 at the start of the shared buffer and wakes the writer thread.
        /// </summary>
        private void SetStampPipeMessage(String csMsg)
        {
            lock (byteStampMsg)
            {
                // Two bytes are checked because UTF-16 uses two per character. Monitor.Wait
                // releases the lock while waiting so the writer can take it, and the loop rechecks
                // after each wakeup.
                while (byteStampMsg[0] != 0 || byteStampMsg[1] != 0)
                    Monitor.Wait(byteStampMsg);
                // Without a pipe the message is dropped and the writer isn't woken, so the buffer
                // stays empty for later calls.
                if (clientStream != null)
                {
                    // The text overwrites only its own bytes at the start of the buffer; the rest
                    // is still zero from the writer's last clear. An empty message writes nothing
                    // but still wakes the writer, which then sends an all-zero frame.
                    Encoding.Unicode.GetBytes(csMsg, 0, csMsg.Length, byteStampMsg, 0);
                    autoEvent.Set();
                }
            }
        }
        /// <summary>
        /// Reads signpdfparameter.txt from the temp folder as a JSON object with a stamps array and
        /// an atts object. It builds one StampOption per array entry, in order, and stores the
        /// parsed atts.pageinfo in arrPageRanges. A missing stamps, atts, pageinfo, stampname, png,
        /// certfile, width or height throws, while a missing ix, iy, x or y reads as 0 through
        /// Convert.ToInt32.
        /// </summary>
        private ArrayList GetStampInfosFromFile()
        {
            ArrayList arrStampInfos = new ArrayList();
            String tmpDir = System.IO.Path.GetTempPath();
            tmpDir += "\\signpdfparameter.txt";
            FileStream file = new FileStream(tmpDir, FileMode.Open);
            int nLength = Convert.ToInt32(file.Length);
            byte[] bytes = new byte[nLength];
            file.Read(bytes, 0, nLength);
            // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on .NET
            // Core, so the file's encoding must match the platform.
            string strText = Encoding.Default.GetString(bytes);
            JObject parameters = JObject.Parse(strText);
            JToken stamps = parameters["stamps"];
            JToken atts = parameters["atts"];
            int nStamps = stamps.Count();
            for (int i = 0; i < nStamps; ++i)
            {
                JToken stamp = stamps[i];
                StampOption stampInfo = new StampOption();
                stampInfo.csSignName = stamp["stampname"].ToString();
                stampInfo.iX = Convert.ToInt32(stamp["ix"]);
                stampInfo.iY = Convert.ToInt32(stamp["iy"]);
                // x and y become the xOffset and yOffset given to CalcProperPos_iText5.
                stampInfo.x = Convert.ToInt32(stamp["x"]);
                stampInfo.y = Convert.ToInt32(stamp["y"]);
                stampInfo.csPngFile = stamp["png"].ToString();
                // width and height are in millimetres, and the explicit float conversion throws on
                // a missing or non-numeric value.
                stampInfo.dWidth = (float)stamp["width"];
                stampInfo.dHeight = (float)stamp["height"];
                stampInfo.csCertFile = stamp["certfile"].ToString();
                stampInfo.LoadImage();
                stampInfo.GetAlignType();
                arrStampInfos.Add(stampInfo);
            }
            // Replaces any range list left from an earlier call.
            arrPageRanges = ParsePageInfo(atts["pageinfo"].ToString());
            file.Close();
            return arrStampInfos;
        }
        /// <summary>
        /// Turns text such as "5,1-3,8" into PageRange objects ordered by start page: 1-3, 5, 8. A
        /// part with two or more hyphens is dropped, and a non-numeric part or one like "1-" makes
        /// Convert.ToInt32 throw. A reversed part like "3-1" is kept but covers no page in the
        /// stamping loops. Overlaps aren't merged, so a page listed twice is stamped twice. Empty
        /// text returns an empty list, which the stamping methods treat as every page.
        /// </summary>
        private ArrayList ParsePageInfo(string strPageInfo)
        {
            ArrayList ar = new ArrayList();
            if (strPageInfo.Length == 0)
            {
                return ar;
            }
            // NUL also acts as a separator, so a C-style terminator at the end of the string ends
            // the list; empty parts, as after a trailing comma, are skipped.
            char[] separator = new char[] { ',', '\0' };
            string[] pages = strPageInfo.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            //首先对包含单页或页段进行解析
            int nRanges = pages.Length;
            // The same array is reused with '-' in place of ','; NUL stays a separator inside each
            // part.
            separator[0] = '-';
            for (int i = 0; i < nRanges; ++i)
            {
                string str = pages[i];
                string[] strPages = str.Split(separator);
                int nLenPages = strPages.Length;
                if (nLenPages == 1)
                {
                    int nPageNumber = Convert.ToInt32(strPages[0]);
                    PageRange pr = new PageRange(nPageNumber, nPageNumber);
                    ar.Add(pr);
                }
                else if (nLenPages == 2)
                {
                    int nFirstPage = Convert.ToInt32(strPages[0]);
                    int nLastPage = Convert.ToInt32(strPages[1]);
                    PageRange pr = new PageRange(nFirstPage, nLastPage);
                    ar.Add(pr);
                }
            }
            // For each position i, any later range with a smaller start is swapped in at once and
            // becomes the value to beat, so position i ends with the smallest remaining start.
            // Example: starts 5, 1, 8, 3 become 1, 5, 8, 3, then 1, 3, 8, 5, then 1, 3, 5, 8.
            nRanges = ar.Count;
            for(int i=0;i<nRanges;++i)
            {
                PageRange pri = ar[i] as PageRange;
                int ii = pri.GetStartPage();
                for (int j=i+1;j<nRanges;++j)
                {
                    PageRange prj = ar[j] as PageRange;
                    int jj = prj.GetStartPage();
                    if(jj<ii)
                    {
                        //进行交换
                        ar[j] = pri;
                        ar[i] = prj;
                        pri = prj;
                        ii = jj;
                    }
                }
            }
            return ar;
        }
        /// <summary>
        /// Reads signpdfparameter1.txt from the temp folder, decoded and parsed like the stamp
        /// parameter file, and returns its pdf, certfile and keyfile strings; a missing key throws
        /// on ToString.
        /// </summary>
        private void GetStampParam(out String strPDFFile, out String strCrtFile, out String strKeyFile)
        {
            strPDFFile = "";
            strCrtFile = "";
            strKeyFile = "";
            String tmpDir = System.IO.Path.GetTempPath();
            tmpDir += "\\signpdfparameter1.txt";
            FileStream file = new FileStream(tmpDir, FileMode.Open);
            int nLength = Convert.ToInt32(file.Length);
            byte[] bytes = new byte[nLength];
            file.Read(bytes, 0, nLength);
            string strText = Encoding.Default.GetString(bytes);
            JObject parameters = JObject.Parse(strText);
            strPDFFile = parameters["pdf"].ToString();
            strCrtFile = parameters["certfile"].ToString();
            strKeyFile = parameters["keyfile"].ToString();
            file.Close();
        }
        /// <summary>
        /// Sets the stop flag and wakes the writer, which closes the pipe on that pass. The
        /// stamping loops see the flag at their next check, and the device listener sees it before
        /// its next wait. This method doesn't wait for any of them.
        /// </summary>
        public void StopPDFStamp()
        {
            bStop = true;
            autoEvent.Set();
        }
        /// <summary>
        /// Uses the same revision chain and return values as DoStampToFile, but every stamp signs
        /// through the device container opened by InitUKey, with no algorithm check and no server
        /// fallback. The PDF is opened before the try block, so an unreadable file throws to the
        /// caller instead of returning 0.
        /// </summary>
        public int DoStampToFileByUKey(String strPDFFile, out string strError)
        {
            strError = "";
            String tmpDir = System.IO.Path.GetTempPath();
            tmpDir += "\\";
            int ret = 1;
            //获取签章参数
            ArrayList stampInfos = GetStampInfosFromFile();
            if (stampInfos.Count <= 0)
            {
                strError = "没有获取到签章选项";
                return 0;
            }
            //开始签章
            PdfReader reader = new PdfReader(strPDFFile);
            if (GetDocumentBaseInfo(reader) != 1)
            {
                strError = "解析文档失败";
                return 0;
            }
            String csPdfFile = strPDFFile;
            String csTmpPdfFile = "";
            FileStream os = null;
            try
            {
                if (arrPageRanges.Count == 0)
                {
                    PageRange all = new PageRange(1, nPages);
                    arrPageRanges.Add(all);
                }
                int nRanges = arrPageRanges.Count;
                for (int i = 0; i < nRanges; ++i)
                {
                    PageRange pr = arrPageRanges[i] as PageRange;
                    int nSPage = pr.GetStartPage() - 1;
                    int nEPage = pr.GetEndPage();
                    for (int j = nSPage; j < nEPage; ++j)
                    {
                        if (j < nPages)
                        {
                            if (bStop == true)
                            {
                                if (csPdfFile != strPDFFile)
                                    File.Delete(csPdfFile);
                                if (csTmpPdfFile != "")
                                    File.Delete(csTmpPdfFile);
                                SetStampPipeMessage("签章操作被终止");
                                return -1;
                            }
                            SetStampPipeMessage("正在对第" + (j + 1) + "页进行签章");
                            Rectangle pageRect = pagesRect[j];
                            int nRotation = arrRotations[j];
                            for (int k = 0; k < stampInfos.Count; k++)
                            {
                                if (bStop == true)
                                {
                                    if (csPdfFile != strPDFFile)
                                        File.Delete(csPdfFile);
                                    SetStampPipeMessage("签章操作被终止");
                                    return -1;
                                }
                                SetStampPipeMessage("正在对文件" + strPDFFile + "第" + (j + 1) + "页进行第" + (k + 1) + "个签章");
                                StampOption stampInfo = stampInfos[k] as StampOption;
                                String csPdfTmpFile = tmpDir;
                                csPdfTmpFile += System.IO.Path.GetRandomFileName();
                                // Same millimetre-to-point conversion as in DoStampToFile.
                                double dWidth = 72 * stampInfo.dWidth / 25.4;
                                double dHeight = 72 * stampInfo.dHeight / 25.4;
                                int nImgWidth = Convert.ToInt32(dWidth);
                                int nImgHeight = Convert.ToInt32(dHeight);
                                if ((bStop == true) || (bUkeyPullout == true))
                                {
                                    //终止签章操作
                                    if (csPdfFile != strPDFFile)
                                        File.Delete(csPdfFile);
                                    if (bUkeyPullout == true)
                                        SetStampPipeMessage("UKEY被拔出");
                                    else
                                        SetStampPipeMessage("签章操作被终止");
                                    reader.Close();
                                    return -1;
                                }
                                os = new FileStream(csPdfTmpFile, FileMode.Create);
                                // The stamper is local to each stamp, so the finally block closes
                                // only the reader and the output stream.
                                PdfStamper stamper = PdfStamper.CreateSM2Signature(reader, os, '\0', null, true);
                                PdfSM2SignatureAppearance appearance = stamper.SM2SignatureAppearance;
                                appearance.SetLocation("Example Seal Office");
                                Rectangle rect = CalcProperPos_iText5(pageRect, nImgWidth, nImgHeight, stampInfo.alignType, stampInfo.x, stampInfo.y, nRotation);//iTextSharp 获取的页面范围已经剔除了页面旋转的影响
                                appearance.SetVisibleSignature(rect, j + 1, null);
                                appearance.SetLayer2Text("");
                                appearance.SetImage(stampInfo.imgData);
                                appearance.SetCertificationLevel(PdfSignatureAppearance.NOT_CERTIFIED);
                                SM2UKeySignature pks = new SM2UKeySignature();
                                // The signer receives the interface and the open container handle,
                                // and the actual signing happens inside SignDetached.
                                pks.SetUKeyInfo(ref ukeyInterface, hContainer);
                                if ((bStop == true) || (bUkeyPullout == true))
                                {
                                    //终止签章操作
                                    if (csPdfFile != strPDFFile)
                                        File.Delete(csPdfFile);
                                    if (bUkeyPullout == true)
                                        SetStampPipeMessage("UKEY被拔出");
                                    else
                                        SetStampPipeMessage("签章操作被终止");
                                    reader.Close();
                                    return -1;
                                }
                                MakeSM2Signature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.CADES);
                                if ((bStop == true) || (bUkeyPullout == true))
                                {
                                    //终止签章操作
                                    if (csPdfFile != strPDFFile)
                                        File.Delete(csPdfFile);
                                    if (bUkeyPullout == true)
                                        SetStampPipeMessage("UKEY被拔出");
                                    else
                                        SetStampPipeMessage("签章操作被终止");
                                    reader.Close();
                                    return -1;
                                }
                                // The stamper is closed only after the signature is written; an
                                // abort before this point leaves it unclosed, and the finally block
                                // closes its output stream.
                                stamper.Close();
                                SetStampPipeMessage("对文件" + strPDFFile + "第" + (j + 1) + "页进行第" + (k + 1) + "个签章已完成");
                                reader.Close();
                                if (csPdfFile != strPDFFile)
                                    File.Delete(csPdfFile);
                                // Same reopen condition as in DoStampToFile.
                                if ((i < (nRanges - 1)) || (j < (nPages - 1)) || ((j == (nPages - 1)) && (k < (stampInfos.Count - 1))))
                                    reader = new PdfReader(csPdfTmpFile);
                                csPdfFile = csPdfTmpFile;
                            }
                        }
                    }
                }
                File.Copy(csPdfFile, strPDFFile, true);
                ret = 1;
            }
            catch (DocumentException de)
            {
                ret = 0;
                strError = "对文件" + strPDFFile + "签章出现异常:" + de.Message;
                SetStampPipeMessage(strError);
            }
            catch (System.IO.IOException ioe)
            {
                ret = 0;
                strError = "对文件" + strPDFFile + "签章出现异常:" + ioe.Message;
                SetStampPipeMessage(strError);
            }
            catch (Exception e)
            {
                ret = 0;
                strError = "对文件" + strPDFFile + "签章出现异常:" + e.Message;
                SetStampPipeMessage(strError);
            }
            finally
            {
                // reader was assigned before the try block, so it is never null here.
                reader.Close();
                if (os != null)
                    os.Close();
                if (csPdfFile != strPDFFile)
                    File.Delete(csPdfFile);
            }
            return ret;
        }
    }
}
