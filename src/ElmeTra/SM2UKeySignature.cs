/*
 * Gives iText an SM2 signature made by a USB key. Sign reads the container's signing public key
 * through ShuttleCSP3000, computes Z and then e = SM3(Z || message) itself, has the key sign e,
 * and turns the key's fixed-size r and s into the DER form that CMS expects. SetUKeyInfo has to
 * run before Sign, because until then the driver wrapper and container handle hold their defaults.
 */
using System;
using System.Text;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Com.SM;

namespace ElmeTra
{
    /// <summary>
    /// Signs with the SM2 key of the container that InitUKey opened. The digest
    /// e = SM3(Z || message) is computed here, with Z from the default user ID and the container's
    /// signing public key; the key signs e, and the result is DER SEQUENCE { r, s }.
    /// </summary>
    class SM2UKeySignature : IExternalSignature
    {
        /// <summary>
        /// The ID is 16 bytes, so the length prefix hashed ahead of it is 128 bits, written as the
        /// two big-endian bytes 0x00 and 0x80.
        /// </summary>
        private static readonly byte[] userId = Encoding.ASCII.GetBytes("1234567812345678");
        protected ShuttleCSP3000 ukeyInterface;
        protected IntPtr hContainer;

        public void SetUKeyInfo(ref ShuttleCSP3000 ukey, IntPtr container)
        {
            this.ukeyInterface = ukey;
            this.hContainer = container;
        }

        public string GetHashAlgorithm()
        {
            return "SM3";
        }

        public string GetEncryptionAlgorithm()
        {
            return "SM2";
        }

        public byte[] Sign(byte[] message)
        {
            ECCPUBLICKEYBLOB pubKey;
            UInt64 ulBlobLen = 136;
            // By the SKF convention a bSignFlag of 1 selects the signing key pair, not the
            // exchange pair, and ulBlobLen passes in the size of the caller's blob. A nonzero
            // return throws with the driver's code in the message.
            UInt64 ret = ukeyInterface.SKF_ExportPublicKey(hContainer, 1, out pubKey, ref ulBlobLen);
            if (ret != 0)
            {
                throw new Exception("导出签名公钥失败，错误码" + ret);
            }
            X9ECParameters sm2 = GMNamedCurves.GetByName("sm2p256v1");
            SM3Digest sm3 = new SM3Digest();
            int nIdBits = userId.Length * 8;
            sm3.Update((byte)(nIdBits >> 8));
            sm3.Update((byte)nIdBits);
            sm3.BlockUpdate(userId, 0, userId.Length);
            // Z covers six 32-byte fields in this order: the curve's a and b, the base point's x
            // and y, and the key's public x and y. Changing the order or the padding gives a
            // different Z, and the signature then fails to verify.
            foreach (byte[] field in new byte[][] {
                Util.byteConvert32Bytes(sm2.Curve.A.ToBigInteger()),
                Util.byteConvert32Bytes(sm2.Curve.B.ToBigInteger()),
                Util.byteConvert32Bytes(sm2.G.AffineXCoord.ToBigInteger()),
                Util.byteConvert32Bytes(sm2.G.AffineYCoord.ToBigInteger()),
                Util.subByte(pubKey.XCoordinate, 32, 32),
                Util.subByte(pubKey.YCoordinate, 32, 32) })
            {
                sm3.BlockUpdate(field, 0, field.Length);
            }
            byte[] z = new byte[32];
            // DoFinal resets the digest, so the same SM3Digest instance starts fresh and can
            // compute e from Z followed by the message.
            sm3.DoFinal(z, 0);
            sm3.BlockUpdate(z, 0, z.Length);
            sm3.BlockUpdate(message, 0, message.Length);
            byte[] e = new byte[32];
            sm3.DoFinal(e, 0);

            ECCSIGNATUREBLOB signature;
            // The key is given the 32-byte e and no plain message. Any nonzero driver code throws,
            // and no signature comes back.
            ret = ukeyInterface.SKF_ECCSignData(hContainer, e, (UInt64)e.Length, out signature);
            if (ret != 0)
            {
                throw new Exception("UKEY签名失败，错误码" + ret);
            }
            // r and s are read from the 256-bit part of the 64-byte blob fields and become two
            // INTEGERs in a SEQUENCE, the form that the SignerInfo's signature octets hold.
            return new DerSequence(
                new DerInteger(Util.byteConvertInteger(Util.subByte(signature.r, 32, 32))),
                new DerInteger(Util.byteConvertInteger(Util.subByte(signature.s, 32, 32)))).GetEncoded();
        }
    }
}
