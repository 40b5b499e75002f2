/*
 * Runs StamperManager with a certificate file and a key file, using Host to serve the progress
 * pipe and write the parameter file the library reads. Each test writes its parameters, calls Init
 * and then DoStampToFile, and reads the signature fields back from the PDF. The tests check where
 * the page list and the alignment put each field, which code and message each failure returns, and
 * that StopPDFStamp, whether called before or during a run, gives -1 and leaves the file byte for
 * byte as it was.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ElmeTra;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace ElmeTra.Tests
{
    public class FileKeyTests
    {
        [Fact]
        public void InitAndDoStampToFile_SignEveryChosenPageWithEveryStamp()
        {
            string pdf = Host.MakePdf(3);
            // The ranges overlap on the last page, which is stamped twice.
            Host.WriteParameters("3,1-3", Host.Stamp(0, 0), Host.Stamp(1, 1));
            StamperManager manager = new StamperManager();
            // Messages received before this point are skipped, so the wait at the end only matches
            // messages from this run.
            int seen = Host.MessageCount;
            Assert.Equal(1, Host.Init(manager, Host.RsaFiles.Value.cert, Host.RsaFiles.Value.key, out string error));

            Assert.Equal(1, manager.DoStampToFile(pdf, out error));

            Assert.Equal("", error);
            AcroFields fields = new PdfReader(pdf).AcroFields;
            var names = fields.GetSignatureNames();
            // The first value of GetFieldPositions is the page number. The entries 3 and 1-3
            // expand to pages 3, 1, 2, 3, and with two stamps that puts four fields on page 3 and
            // two each on pages 1 and 2.
            Assert.Equal(new[] { 1, 1, 2, 2, 3, 3, 3, 3 }, names.Select(n => (int)fields.GetFieldPositions(n)[0]).OrderBy(p => p));
            Assert.All(names, n => Assert.True(fields.VerifySignature(n).Verify(), n));
            Assert.False(Host.HasAppearanceLayer(pdf, "n4"));
            // The progress message naming this PDF has to arrive within Host's ten-second wait.
            Assert.True(Host.WaitForMessage(seen, m => m.Contains(pdf) && m.Contains("签章")));
        }

        [Fact]
        public void StampRectangles_FollowAlignmentOnRotatedPageWithOffsetCropBox()
        {
            // Page 600x800 turned by 90 degrees with crop box 50,100-550,700: seen upright, the
            // crop box spans 100..700 across and 50..550 up. Stamps are 113x85 points (40x30 mm).
            string pdf = Host.MakePdf(1, 90, new Rectangle(50, 100, 550, 700));
            Host.WriteParameters("", Host.Stamp(0, 0), Host.Stamp(0, 1), Host.Stamp(1, 0), Host.Stamp(1, 1));
            StamperManager manager = new StamperManager();
            Assert.Equal(1, Host.Init(manager, Host.RsaFiles.Value.cert, Host.RsaFiles.Value.key, out string error));

            Assert.Equal(1, manager.DoStampToFile(pdf, out error));

            float[][] positions = Host.SignaturePositions(pdf);
            // The offsets x 20 and y 30 are added in points. Left and bottom stamps start at
            // 100+20 and 50+30, then extend by 113 and 85. Right and top stamps are measured back
            // from 700 and 550, which gives 680-113=567 and 520-85=435.
            Assert.Equal(new float[] { 1, 120, 80, 233, 165 }, positions[0]);   // LEFTBOTTOM
            Assert.Equal(new float[] { 1, 120, 435, 233, 520 }, positions[1]);  // LEFTTOP
            Assert.Equal(new float[] { 1, 567, 80, 680, 165 }, positions[2]);   // RIGHTBOTTOM
            Assert.Equal(new float[] { 1, 567, 435, 680, 520 }, positions[3]);  // RIGHTTOP
        }

        [Fact]
        public void ErrorPaths_ReturnTheirCodes()
        {
            StamperManager manager = new StamperManager();
            var rsa = Host.RsaFiles.Value;
            string pkcs8 = Path.Combine(Host.Dir, "pkcs8.pem");
            Host.WritePem(pkcs8, new Org.BouncyCastle.OpenSsl.Pkcs8Generator(Host.GenerateKeyPair("RSA").Private));
            // A PKCS#8 PEM key makes Init return 0 with a message, while the traditional PEM from
            // RsaFiles is accepted.
            Assert.Equal(0, Host.Init(manager, rsa.cert, pkcs8, out string error));
            Assert.Equal("解析密钥失败", error);

            string empty = Path.Combine(Host.Dir, "empty.der");
            File.WriteAllBytes(empty, new byte[0]);
            // An empty certificate file returns -2, a different code from the 0 returned for the
            // key failure.
            Assert.Equal(-2, Host.Init(manager, empty, rsa.key, out error));

            Assert.Equal(1, Host.Init(manager, rsa.cert, rsa.key, out error));
            // A parameter file with no stamps makes DoStampToFile return 0 with its own message.
            Host.WriteParameters("");
            Assert.Equal(0, manager.DoStampToFile(Host.MakePdf(1), out error));
            Assert.Equal("没有获取到签章选项", error);

            // A page list that matches no page fails, and the caller's PDF stays as it was.
            string pdf = Host.MakePdf(1);
            byte[] original = File.ReadAllBytes(pdf);
            Host.WriteParameters("7", Host.Stamp(0, 0));
            Assert.Equal(0, manager.DoStampToFile(pdf, out error));
            Assert.Equal(original, File.ReadAllBytes(pdf));
        }

        [Fact]
        public void StopPDFStamp_EndsARunningStamp()
        {
            // Sixty pages keep the run going long enough for the stopper below to act after the
            // first finished stamp.
            string pdf = Host.MakePdf(60);
            byte[] original = File.ReadAllBytes(pdf);
            Host.WriteParameters("", Host.Stamp(1, 0));
            StamperManager manager = new StamperManager();
            // A stop before the first stamp leaves the caller's PDF as it was.
            Assert.Equal(1, Host.Init(manager, Host.RsaFiles.Value.cert, Host.RsaFiles.Value.key, out string error));
            manager.StopPDFStamp();
            Assert.Equal(-1, manager.DoStampToFile(pdf, out error));
            Assert.Equal(original, File.ReadAllBytes(pdf));
            // clientStream is static and shared by every StamperManager, so one run's connection
            // must be gone before the next Init.
            SpinWait.SpinUntil(() => StamperManager.clientStream == null, 5000);

            Assert.Equal(1, Host.Init(manager, Host.RsaFiles.Value.cert, Host.RsaFiles.Value.key, out error));
            int seen = Host.MessageCount;
            // This thread calls StopPDFStamp as soon as a message reports a finished stamp, well
            // before page sixty. The run must then return -1 with the file unchanged.
            Thread stopper = new Thread(() =>
            {
                Host.WaitForMessage(seen, m => m.Contains("签章已完成"));
                manager.StopPDFStamp();
            });
            stopper.Start();

            Assert.Equal(-1, manager.DoStampToFile(pdf, out error));
            Assert.Equal(original, File.ReadAllBytes(pdf));
            stopper.Join();
            // The writer thread closes the pipe; the next Init connects again once it has.
            SpinWait.SpinUntil(() => StamperManager.clientStream == null, 5000);
        }
    }
}
