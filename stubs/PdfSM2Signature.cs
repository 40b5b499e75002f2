// Stand-ins for the SM2 signing members that the project's iTextSharp build adds and the port
// lacks: PdfStamper.CreateSM2Signature, PdfStamper.SM2SignatureAppearance,
// PdfSM2SignatureAppearance and MakeSM2Signature. They hand on to the port's signature
// appearance and MakeSignature.SignExternalContainer; the CMS container is built with
// BouncyCastle.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace iTextSharp.text.pdf
{
    public static class PdfStamperSM2Extensions
    {
        extension(PdfStamper stamper)
        {
            public static PdfStamper CreateSM2Signature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
            {
                return PdfStamper.CreateSignature(reader, os, pdfVersion, tempFile, append);
            }

            public PdfSM2SignatureAppearance SM2SignatureAppearance => new PdfSM2SignatureAppearance(stamper.SignatureAppearance);
        }
    }

    /// <summary>
    /// The signature appearance of an SM2 signature, over the port's PdfSignatureAppearance.
    /// </summary>
    public class PdfSM2SignatureAppearance
    {
        public PdfSignatureAppearance Appearance { get; }

        public PdfSM2SignatureAppearance(PdfSignatureAppearance appearance)
        {
            Appearance = appearance;
            Appearance.Acro6Layers = true;
        }

        public void SetLocation(string location)
        {
            Appearance.Location = location;
        }

        public void SetVisibleSignature(Rectangle rect, int page, string fieldName)
        {
            Appearance.SetVisibleSignature(rect, page, fieldName);
        }

        public void SetLayer2Text(string text)
        {
            Appearance.Layer2Text = text;
        }

        public void SetImage(Image image)
        {
            Appearance.Image = image;
        }

        public void SetCertificationLevel(int level)
        {
            Appearance.CertificationLevel = level;
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public static class MakeSM2Signature
    {
        /// <summary>
        /// Signs detached: a CMS SignedData with digest SM3 and signature SM3withSM2 over the
        /// signed attributes contentType and messageDigest. CRL, OCSP and TSA are not used.
        /// </summary>
        public static void SignDetached(PdfSM2SignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain, ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            if (sigtype == CryptoStandard.Cades)
            {
                sap.Appearance.AddDeveloperExtension(PdfDeveloperExtension.Esic17Extensionlevel2);
            }
            MakeSignature.SignExternalContainer(sap.Appearance, new SM2SignatureContainer(externalSignature, chain, sigtype), estimatedSize == 0 ? 8192 : estimatedSize);
        }

        private class SM2SignatureContainer : IExternalSignatureContainer
        {
            private readonly IExternalSignature externalSignature;
            private readonly ICollection<X509Certificate> chain;
            private readonly CryptoStandard sigtype;

            public SM2SignatureContainer(IExternalSignature externalSignature, ICollection<X509Certificate> chain, CryptoStandard sigtype)
            {
                this.externalSignature = externalSignature;
                this.chain = chain;
                this.sigtype = sigtype;
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
                signDic.Put(PdfName.Filter, PdfName.AdobePpklite);
                signDic.Put(PdfName.Subfilter, sigtype == CryptoStandard.Cades ? PdfName.EtsiCadesDetached : PdfName.AdbePkcs7Detached);
            }

            public byte[] Sign(Stream data)
            {
                SM3Digest sm3 = new SM3Digest();
                byte[] buffer = new byte[8192];
                int n;
                while ((n = data.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sm3.BlockUpdate(buffer, 0, n);
                }
                byte[] digest = new byte[sm3.GetDigestSize()];
                sm3.DoFinal(digest, 0);

                DerSet signedAttributes = new DerSet(
                    new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                    new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digest))));
                byte[] signature = externalSignature.Sign(signedAttributes.GetEncoded(Asn1Encodable.Der));

                AlgorithmIdentifier sm3Id = new AlgorithmIdentifier(GMObjectIdentifiers.sm3, DerNull.Instance);
                X509Certificate signer = chain.First();
                SignerInfo signerInfo = new SignerInfo(
                    new SignerIdentifier(new IssuerAndSerialNumber(signer.CertificateStructure)),
                    sm3Id,
                    signedAttributes,
                    new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3),
                    new DerOctetString(signature),
                    (Asn1Set)null);
                SignedData signedData = new SignedData(
                    new DerSet(sm3Id),
                    new ContentInfo(CmsObjectIdentifiers.Data, null),
                    new DerSet(chain.Select(c => (Asn1Encodable)c.CertificateStructure).ToArray()),
                    null,
                    new DerSet(signerInfo));
                return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
            }
        }
    }
}
