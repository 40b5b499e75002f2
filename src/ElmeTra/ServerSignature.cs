/*
 * Implements iTextSharp's IExternalSignature by handing signing to a COM service built from a
 * fixed class ID. The service receives the bytes as line-broken Base64 along with the stored URL,
 * user name and client flag. It answers with a file path and a length, and Sign reads the
 * signature from that file. The hash algorithm name is whatever SetHashAlgorithm last stored and
 * stays null until it is called; the encryption algorithm is always reported as ECDSA.
 */
using System;
using System.IO;
using iTextSharp.text.pdf.security;
using System.Runtime.InteropServices;

namespace ElmeTra
{
    class ServerSignature : IExternalSignature
    {
        protected string strURL;
        protected string strUserName;
        protected string strClientFlag;
        protected string strHashAlgorithm;

        public ServerSignature(string url, string userName, string clientFlag)
        {
            this.strURL = url;
            this.strUserName = userName;
            this.strClientFlag = clientFlag;
        }

        private static Guid CLSID_IXLSignDataService = new Guid("A52AE6CE-A067-4687-ADEF-1709442F5E0A");

        public void SetHashAlgorithm( string strAlgorithm)
        {
            this.strHashAlgorithm = strAlgorithm;
        }
        public string GetHashAlgorithm()
        {
            return strHashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            return "ECDSA";
        }

        public byte[] Sign(byte[] message)
        {
            byte[] signData = null;
            try
            {
                // A fresh service object is created on every Sign call. If the cast yields null,
                // the first call fails and surfaces through the catch below.
                Object obj = Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_IXLSignDataService));
                XLServerServiceLib.IXLSignDataService signService = obj as XLServerServiceLib.IXLSignDataService;

                int nSignLen = 0;
                string strSignFile = "";
                int nRetryTimes = 0;
                // Calls the service until it reports a nonzero length, with 100 ms between calls,
                // and throws when the sixth call still reports none.
                while (nSignLen == 0)
                {
                    string strMessage = Convert.ToBase64String(message, Base64FormattingOptions.InsertLineBreaks);
                    int nMessageLen = strMessage.Length;
                    // strSignFile and nSignLen are passed by ref for the service to fill in; a
                    // zero length means no signature yet.
                    signService.GetSignData(this.strURL, strUserName, strClientFlag, strMessage, nMessageLen, ref strSignFile, ref nSignLen);
                    System.Threading.Thread.Sleep(100);
                    nRetryTimes++;
                    if (nSignLen == 0 && nRetryTimes > 5)
                    {
                        throw new Exception("从服务端获取签名数据失败");
                    }
                }

                // Reads up to nSignLen bytes from the returned file, then deletes the file.
                FileStream signStream = new FileStream(strSignFile, FileMode.Open, FileAccess.Read);
                signData = new byte[nSignLen];
                signStream.Read(signData, 0, nSignLen);
                signStream.Close();
                File.Delete(strSignFile);
            }
            catch (Exception e)
            {
                // Any failure, including the retry limit, is rethrown as a plain Exception whose
                // message prefixes the inner message. The original exception type is not kept.
                throw new Exception("签名失败，" + e.Message);
            }

            return signData;
        }
    }
}
