/*
 * Acts as the host for the tests. A static constructor starts a pipe server thread that collects
 * every progress message, writes a seal PNG, builds a device directory tree holding an SM2 key,
 * certificate and PIN, and points SKF_STUB_DIR at that tree. The helpers write the JSON parameter
 * file, make PDFs with a chosen rotation and crop box, generate RSA or SM2 keys with self-signed
 * certificates, call Init or InitUKey and then mark the library's static threads as background,
 * and read signatures back. All of this state is static, so the assembly attribute makes tests run
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ElmeTra;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElmeTra.Tests
{
    /// <summary>
    /// Plays the host: serves the progress pipe for the whole run (the library keeps one static
    /// connection), writes the parameter file, and makes keys, certificates, a PNG and PDFs.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// CreateTempSubdirectory adds a random suffix to the prefix, so each test run gets its own
        /// folder.
        /// </summary>
        public static readonly string Dir = Directory.CreateTempSubdirectory("elmetra").FullName;
        public static readonly string UKeyRoot = Path.Combine(Dir, "ukeys");
        /// <summary>
        /// InitUKey's default device name matches the name of this folder.
        /// </summary>
        public static readonly string Device = Path.Combine(UKeyRoot, "UKEY1");
        /// <summary>
        /// Guarded by its own lock: reader threads add messages while tests count and search them.
        /// </summary>
        private static readonly List<string> messages = new List<string>();
        private static readonly string png = Path.Combine(Dir, "seal.png");

        /// <summary>
        /// libc's setenv changes the environment that native code reads with getenv. On Unix,
        /// Environment.SetEnvironmentVariable changes only .NET's own copy. Binding to libc also
        /// restricts these tests to Unix-like systems.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        static Host()
        {
            // A background thread, so the endless accept loop does not keep the test process
            // alive.
            Thread server = new Thread(Serve);
            server.IsBackground = true;
            server.Start();
            File.WriteAllBytes(png, Png(8, 8));
            // The tree is device, then APP1, then CON1, with the PIN file under APP1. InitUKey's
            // defaults use the same application and container names and the same PIN, 123456.
            Directory.CreateDirectory(Path.Combine(Device, "APP1", "CON1"));
            File.WriteAllText(Path.Combine(Device, "APP1", "pin"), "123456\n");
            AsymmetricCipherKeyPair sm2 = GenerateKeyPair("SM2");
            File.WriteAllBytes(Path.Combine(Device, "APP1", "CON1", "cert.der"), Certificate(sm2, "SM3WITHSM2").GetEncoded());
            WritePem(Path.Combine(Device, "APP1", "CON1", "key.pem"), sm2.Private);
            // Set once the whole tree has been written.
            setenv("SKF_STUB_DIR", UKeyRoot, 1);
        }

        /// <summary>
        /// A new server instance waits before the last one closes: a client that connects while
        /// the only instance is being closed would be dropped with it.
        /// </summary>
        private static void Serve()
        {
            while (true)
            {
                // The server direction is In only, so the host reads and the library writes.
                NamedPipeServerStream pipe = new NamedPipeServerStream("stamppdfnamedpipe", PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                // Each connection gets its own reader, and the loop at once creates the next
                // waiting instance for a later reconnect.
                Thread reader = new Thread(() => Read(pipe));
                reader.IsBackground = true;
                reader.Start();
            }
        }

        private static void Read(NamedPipeServerStream pipe)
        {
            // Messages are read as fixed 4096-byte blocks of UTF-16 text padded with NULs.
            // ReadExactly waits for a full block, and a block cut short when the pipe closes
            // throws EndOfStreamException and is dropped.
            byte[] block = new byte[4096];
            // Disposing the instance when its client leaves frees it for the count of allowed
            // instances.
            using (pipe)
            {
                try
                {
                    while (true)
                    {
                        pipe.ReadExactly(block);
                        lock (messages)
                        {
                            messages.Add(Encoding.Unicode.GetString(block).TrimEnd('\0'));
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                }
            }
        }

        public static int MessageCount
        {
            get { lock (messages) return messages.Count; }
        }

        /// <summary>Waits up to ten seconds for a message after the first <paramref name="from"/>.</summary>
        public static bool WaitForMessage(int from, Func<string, bool> match)
        {
            // 200 tries spaced 50 ms apart make the ten-second limit.
            for (int i = 0; i < 200; i++)
            {
                lock (messages)
                {
                    // Skip(from) limits the search to messages that arrived after the caller's
                    // snapshot of MessageCount.
                    if (messages.Skip(from).Any(match))
                        return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public static int Init(StamperManager manager, string cert, string key, out string error)
        {
            int ret = manager.Init("", "", "", cert, key, out error);
            // The writer thread does not end on its own; marking it background after Init lets the
            // test process exit. The thread has to exist by this point, including after a failed
            // Init.
            StamperManager.stampMessageThread.IsBackground = true;
            return ret;
        }

        public static int InitUKey(StamperManager manager, string pin = "123456", string device = "UKEY1")
        {
            int ret = manager.InitUKey(device, "APP1", "CON1", pin);
            StamperManager.stampMessageThread.IsBackground = true;
            // The device listener may not have been created, so it is only marked when present.
            if (StamperManager.ukeyDeviceListener != null)
                StamperManager.ukeyDeviceListener.IsBackground = true;
            return ret;
        }

        public static string Stamp(int ix, int iy, int x = 20, int y = 30)
        {
            // ix and iy pick the corner, and x and y give the offsets, 20 and 30 by default. Width
            // and height are 40 and 30, and the PNG path is inserted into the JSON as it is.
            return "{\"stampname\":\"seal\",\"ix\":" + ix + ",\"iy\":" + iy + ",\"x\":" + x + ",\"y\":" + y
                + ",\"png\":\"" + png + "\",\"width\":40,\"height\":30,\"certfile\":\"\"}";
        }

        public static void WriteParameters(string pageInfo, params string[] stamps)
        {
            // The path is built the same way as in the example program, backslash included; on
            // Unix the backslash becomes part of the file name.
            File.WriteAllText(Path.GetTempPath() + "\\signpdfparameter.txt",
                "{\"stamps\":[" + string.Join(",", stamps) + "],\"atts\":{\"pageinfo\":\"" + pageInfo + "\"}}");
        }

        public static string MakePdf(int pages, int rotation = 0, Rectangle cropBox = null)
        {
            MemoryStream ms = new MemoryStream();
            // Every page measures 600 by 800 points, which is what the position test's arithmetic
            // relies on.
            Document doc = new Document(new Rectangle(600, 800));
            PdfWriter.GetInstance(doc, ms);
            doc.Open();
            for (int i = 1; i <= pages; i++)
            {
                doc.NewPage();
                doc.Add(new Paragraph("page " + i));
            }
            doc.Close();
            PdfReader reader = new PdfReader(ms.ToArray());
            for (int i = 1; i <= pages; i++)
            {
                // Rotate and CropBox are set in the page dictionaries after layout, so the content
                // stays where it was and only the view changes. A rotation of 0 is written
                // explicitly.
                reader.GetPageN(i).Put(PdfName.Rotate, new PdfNumber(rotation));
                if (cropBox != null)
                    reader.GetPageN(i).Put(PdfName.Cropbox, new PdfRectangle(cropBox));
            }
            string path = Path.Combine(Dir, Guid.NewGuid() + ".pdf");
            using (FileStream fs = File.Create(path))
                new PdfStamper(reader, fs).Close();
            return path;
        }

        public static AsymmetricCipherKeyPair GenerateKeyPair(string algorithm)
        {
            // Any name other than RSA produces an EC key on the sm2p256v1 curve.
            IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator(algorithm == "RSA" ? "RSA" : "EC");
            if (algorithm == "RSA")
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            else
                generator.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        public static X509Certificate Certificate(AsymmetricCipherKeyPair keys, string signatureAlgorithm)
        {
            Org.BouncyCastle.X509.X509V3CertificateGenerator generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=Seal Test");
            // Tick count serials give a different serial on each call.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Valid from a day earlier and for thirty days, so a small clock difference does not
            // make the certificate not yet valid.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(keys.Public);
            return generator.Generate(new Asn1SignatureFactory(signatureAlgorithm, keys.Private));
        }

        public static void WritePem(string path, object value)
        {
            // For a bare private key PemWriter writes the traditional PEM form. A Pkcs8Generator
            // makes it write PKCS#8 instead, the form the error test expects Init to reject.
            using (StreamWriter writer = new StreamWriter(path))
                new PemWriter(writer).WriteObject(value);
        }

        /// <summary>An RSA certificate (DER) and its key pair (traditional PEM), made once.</summary>
        public static readonly Lazy<(string cert, string key)> RsaFiles = new Lazy<(string, string)>(() =>
        {
            // Lazy generates the 2048-bit key and its files only once per run, however many tests
            // use them.
            AsymmetricCipherKeyPair rsa = GenerateKeyPair("RSA");
            string cert = Path.Combine(Dir, "rsa.der");
            string key = Path.Combine(Dir, "rsa.pem");
            File.WriteAllBytes(cert, Certificate(rsa, "SHA256WITHRSA").GetEncoded());
            WritePem(key, rsa.Private);
            return (cert, key);
        });

        public static X509Certificate UKeyCertificate()
        {
            return new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(Device, "APP1", "CON1", "cert.der")));
        }

        /// <summary>Checks every signature of the file with BouncyCastle's CMS code against cert.</summary>
        public static void VerifyWithBouncyCastle(string pdf, X509Certificate cert)
        {
            byte[] bytes = File.ReadAllBytes(pdf);
            AcroFields fields = new PdfReader(pdf).AcroFields;
            foreach (string name in fields.GetSignatureNames())
            {
                PdfDictionary sig = fields.GetSignatureDictionary(name);
                PdfArray range = sig.GetAsArray(PdfName.Byterange);
                MemoryStream signedBytes = new MemoryStream();
                // ByteRange lists pairs of offset and length. For example, [0 100 200 50] signs
                // bytes 0 to 99 followed by bytes 200 to 249, which is everything except the
                // Contents hole.
                for (int i = 0; i < range.Size; i += 2)
                    signedBytes.Write(bytes, range.GetAsNumber(i).IntValue, range.GetAsNumber(i + 1).IntValue);
                CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(signedBytes.ToArray()), sig.GetAsString(PdfName.Contents).GetOriginalBytes());
                // Single requires exactly one signer in each signature and throws otherwise.
                SignerInformation signer = cms.GetSignerInfos().GetSigners().Single();
                // This is the OID for SM3withSM2, the algorithm the SM2 signer info names.
                Assert.Equal("1.2.156.10197.1.501", signer.SignatureAlgorithm.Algorithm.Id);
                // Verify checks the signature over the signed attributes against the key in cert,
                // and checks that the messageDigest attribute matches the content.
                Assert.True(signer.Verify(cert), name);
            }
        }

        /// <summary>Page and rectangle of each signature field, in signing order.</summary>
        public static float[][] SignaturePositions(string pdf)
        {
            AcroFields fields = new PdfReader(pdf).AcroFields;
            // Take(5) keeps the page number followed by llx, lly, urx and ury of each field's
            // first widget.
            return fields.GetSignatureNames().Select(n => fields.GetFieldPositions(n).Take(5).ToArray()).ToArray();
        }

        /// <summary>Whether any signature's appearance holds an XObject layer of that name.</summary>
        public static bool HasAppearanceLayer(string pdf, string layer)
        {
            AcroFields fields = new PdfReader(pdf).AcroFields;
            // Looks inside the normal appearance stream of each field's first widget.
            return fields.GetSignatureNames().Any(n => HasXObject(fields.GetFieldItem(n).GetWidget(0).GetAsDict(PdfName.Ap).GetAsStream(PdfName.N), new PdfName(layer)));
        }

        private static bool HasXObject(PdfDictionary form, PdfName name)
        {
            PdfDictionary xobjects = form.GetAsDict(PdfName.Resources)?.GetAsDict(PdfName.Xobject);
            // Looks at a form's own XObject names, then recurses into every XObject it lists, so
            // layers nested in other layers are found too.
            return xobjects != null && (xobjects.Contains(name) || xobjects.Keys.Any(k => HasXObject(xobjects.GetAsStream(k), name)));
        }

        private static byte[] Png(int width, int height)
        {
            MemoryStream raw = new MemoryStream();
            // ZLibStream gives the zlib-wrapped deflate data that IDAT requires. leaveOpen keeps
            // raw usable after disposal has flushed the compressor.
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                for (int y = 0; y < height; y++)
                {
                    // Each scanline begins with filter byte 0 (none), followed by three RGB bytes
                    // for each pixel.
                    z.WriteByte(0);
                    for (int x = 0; x < width; x++)
                        z.Write(new byte[] { 200, 0, 0 });
                }
            }
            MemoryStream png = new MemoryStream();
            // The eight fixed bytes of the PNG signature.
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            byte[] header = new byte[13];
            // Width and height are big-endian four-byte values. Only their low bytes are set, so
            // sizes above 255 would be wrong; width 8 becomes 00 00 00 08.
            header[3] = (byte)width;
            header[7] = (byte)height;
            // Bit depth 8 with colour type 2 (RGB truecolour); compression, filter and interlace
            // stay 0.
            header[8] = 8;
            header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // The CRC covers the type and the data, but the length field written first counts only
            // the data.
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                // This is bitwise CRC-32 with the reflected polynomial PNG uses. 0 - (crc & 1)
                // gives all ones when the low bit is set, so the polynomial is XORed in only then.
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            crc = ~crc;
            // BitConverter writes host byte order, and reversing it gives PNG's big-endian order
            // on little-endian machines.
            png.Write(BitConverter.GetBytes(data.Length).Reverse().ToArray());
            png.Write(body);
            png.Write(BitConverter.GetBytes(crc).Reverse().ToArray());
        }
    }
}
