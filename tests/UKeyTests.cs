/*
 * Exercises StamperManager's hardware-key signing against the Host test fixture. Each stamping
 * test builds a PDF, writes a page list and stamp through Host.WriteParameters, initialises the
 * key with Host.InitUKey, stamps, and then checks the signature positions and verifies them
 * against the key's certificate with BouncyCastle. The other tests cover the driver error codes
 * that InitUKey passes back, repeated UninitUKey calls, and a key pulled out mid-run, after which
 * stamping stops until InitUKey runs again.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ElmeTra;
using Xunit;

namespace ElmeTra.Tests
{
    public class UKeyTests
    {
        [Fact]
        public void InitUKeyAndDoStampToFile_SignWithSM2OnTheKey()
        {
            string pdf = Host.MakePdf(2);
            // With page list "1-2" on a two-page PDF, two signatures are expected further down.
            Host.WriteParameters("1-2", Host.Stamp(1, 0));
            StamperManager manager = new StamperManager();
            Assert.Equal(0, Host.InitUKey(manager));

            Assert.Equal(1, manager.DoStampToFile(pdf, out string error));

            Assert.Equal(2, Host.SignaturePositions(pdf).Length);
            Host.VerifyWithBouncyCastle(pdf, Host.UKeyCertificate());
            // The stamped file must carry no "n4" appearance layer.
            Assert.False(Host.HasAppearanceLayer(pdf, "n4"));
            manager.UninitUKey();
        }

        [Fact]
        public void DoStampToFileByUKey_SignsWithSM2AndSizesInMillimetres()
        {
            string pdf = Host.MakePdf(2);
            Host.WriteParameters("2", Host.Stamp(0, 0));
            StamperManager manager = new StamperManager();
            Assert.Equal(0, Host.InitUKey(manager));

            Assert.Equal(1, manager.DoStampToFileByUKey(pdf, out string error));

            // The single signature's first entry is page 2 from the page list, and the test name
            // ties the other four figures to millimetre sizing.
            Assert.Equal(new float[] { 2, 20, 30, 133, 115 }, Host.SignaturePositions(pdf).Single());
            Host.VerifyWithBouncyCastle(pdf, Host.UKeyCertificate());

            // A page list that matches no page fails, and the caller's PDF stays as it was.
            byte[] stamped = File.ReadAllBytes(pdf);
            // Page 5 does not exist in the two-page PDF built above.
            Host.WriteParameters("5", Host.Stamp(0, 0));
            Assert.Equal(0, manager.DoStampToFileByUKey(pdf, out error));
            // A byte-for-byte comparison shows that a call returning 0 left the file untouched.
            Assert.Equal(stamped, File.ReadAllBytes(pdf));
            manager.UninitUKey();
        }

        [Fact]
        public void InitUKey_ReturnsTheDriverErrorCodes()
        {
            // A wrong PIN and a missing device each come back as their own nonzero code, not as a
            // generic failure.
            Assert.Equal(0x0A000024, Host.InitUKey(new StamperManager(), pin: "000000"));
            Assert.Equal(0x0A000023, Host.InitUKey(new StamperManager(), device: "NOKEY"));
        }

        [Fact]
        public void UninitUKey_UnloadsTheDriverOnce()
        {
            StamperManager manager = new StamperManager();
            Assert.Equal(0, Host.InitUKey(manager));

            manager.UninitUKey();
            // The second call must not throw.
            manager.UninitUKey();

            // A manager whose driver was unloaded cannot be initialised again, unlike the
            // pulled-out case below.
            Assert.Equal(-1, Host.InitUKey(manager));
        }

        [Fact]
        public void PulledOutKey_StopsStampingUntilInitUKey()
        {
            // A 120-page document keeps stamping busy long enough for the puller thread to act
            // mid-run.
            string pdf = Host.MakePdf(120);
            Host.WriteParameters("", Host.Stamp(1, 0));
            StamperManager manager = new StamperManager();
            Assert.Equal(0, Host.InitUKey(manager));
            // The count is recorded so the wait only reacts to messages logged after this point.
            int seen = Host.MessageCount;
            Thread puller = new Thread(() =>
            {
                Host.WaitForMessage(seen, m => m.Contains("签章已完成"));
                // Moving the device directory away simulates pulling out the key.
                Directory.Move(Host.Device, Host.Device + ".out");
            });
            puller.Start();
            try
            {
                Assert.Equal(-1, manager.DoStampToFile(pdf, out string error));
                // The listener thread's flag tells the cause.
                Assert.True(StamperManager.bUkeyPullout);
            }
            finally
            {
                // The join ensures the puller's move has finished before the directory is moved
                // back.
                puller.Join();
                Directory.Move(Host.Device + ".out", Host.Device);
            }

            // Once the device is back, the same manager initialises and stamps again.
            Assert.Equal(0, Host.InitUKey(manager));
            Assert.Equal(1, manager.DoStampToFile(Host.MakePdf(1), out string again));
            manager.UninitUKey();
        }
    }
}
