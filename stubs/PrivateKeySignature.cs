// Stand-in for iTextSharp 5's PrivateKeySignature, which the port lacks: an IExternalSignature
// that signs with a BouncyCastle private key, RSA or ECDSA.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace iTextSharp.text.pdf.security
{
    public class PrivateKeySignature : IExternalSignature
    {
        private readonly ICipherParameters privateKey;
        private readonly string hashAlgorithm;
        private readonly string encryptionAlgorithm;

        public PrivateKeySignature(ICipherParameters privateKey, string hashAlgorithm)
        {
            this.privateKey = privateKey;
            this.hashAlgorithm = hashAlgorithm;
            // Any key that is not EC is labelled RSA here. iTextSharp 5 also recognises DSA and
            // throws for any other key type.
            this.encryptionAlgorithm = privateKey is ECPrivateKeyParameters ? "ECDSA" : "RSA";
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            return encryptionAlgorithm;
        }

        public byte[] Sign(byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm.Replace("-", "") + "with" + encryptionAlgorithm);
            signer.Init(true, privateKey);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }
}
