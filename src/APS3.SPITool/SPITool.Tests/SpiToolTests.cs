/*
 * xUnit tests that drive the in-process service end to end through a real WCF client, against the
 * in-memory flash of the stub MPSSE driver. One static client is shared by every test. The stub's
 * flash contents and channel state last for the whole process, so most tests first call Open to
 * close and reinitialize the channel. Where earlier contents matter, a test erases or overwrites
 * the chip first. Test images are random bytes from a fixed seed, so a seed always gives the same
 * file. Progress callbacks collect in a static queue, which the burn test drains and then polls.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using APSCommonUtils.Interfaces;
using APSCommonUtils.SpiUtils;
using SPITool;
using Xunit;

namespace SPITool.Tests
{
    public class SpiToolTests : IAPSServiceDuplexCallback
    {
        /// <summary>
        /// Passed as the flash ID to InitSpiChannel_D. Its bytes EF 30 10 are also the JEDEC ID
        /// that the stub chip returns and that the tests compare.
        /// </summary>
        private const uint FLASH_ID = 0xEF3010;
        private const int CHIP_SIZE = 65536;
        private static readonly ConcurrentQueue<int> _progress = new ConcurrentQueue<int>();
        /// <summary>
        /// The host is opened once, when the class is first used. xUnit runs the tests of one class
        /// one at a time, so they never overlap on this client.
        /// </summary>
        private static readonly IAPSServiceDuplex _client = Program.OpenService(new SpiToolTests());

        void IAPSServiceDuplexCallback.UpdateProgress_D(int processPercentage)
        {
            // Callbacks can arrive on a thread other than the test's, which is why the queue is a
            // concurrent one.
            _progress.Enqueue(processPercentage);
        }

        private static void Open(FlashChip chipSelect, uint flashId = FLASH_ID, string serialNumber = null)
        {
            // Closing first gives each test a freshly initialized channel, whatever the previous
            // test left open.
            _client.Close_D();
            _client.InitSpiChannel_D(flashId, serialNumber, chipSelect);
        }

        private static string WriteImage(int seed, int changedBlock = -1)
        {
            var image = new byte[CHIP_SIZE];
            new Random(seed).NextBytes(image);
            if (changedBlock >= 0)
            {
                // Inverting every bit of byte 7 in the given 4096-byte block makes exactly one
                // byte differ. For block 9 that is offset 9 * 4096 + 7 = 36871.
                image[changedBlock * 4096 + 7] ^= 0xFF;
            }
            // Seed and block are both in the file name, so different images never overwrite each
            // other, and repeating a call rewrites identical bytes.
            var path = Path.Combine(Path.GetTempPath(), "spitool-test-" + seed + "-" + changedBlock + ".bin");
            File.WriteAllBytes(path, image);
            return path;
        }

        private static string Fault(Action job)
        {
            // ThrowsAny also matches FaultException<ExceptionDetail>, which is the form in which
            // the service's exception messages arrive.
            return Assert.ThrowsAny<FaultException>(job).Message;
        }

        [Fact]
        public void Burn_ThenDumpVerifyAndBlank_SeeTheImage_AndProgressReaches100()
        {
            var image = WriteImage(1);
            var dump = Path.Combine(Path.GetTempPath(), "spitool-test-dump.bin");
            Open(FlashChip.FLASH_0);
            // Draining the queue first means a 100 left over from an earlier burn cannot satisfy
            // the wait below.
            while (_progress.TryDequeue(out _))
            {
            }

            _client.Burn_D(FlashChip.FLASH_0, image);
            // Progress callbacks are one-way, so some may still arrive after Burn_D returns. The
            // test therefore polls for up to 5 seconds until 100 appears.
            Assert.True(SpinWait.SpinUntil(() => _progress.Contains(100), 5000));
            _client.Dump_D(FlashChip.FLASH_0, dump);

            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(dump));
            Assert.True(_client.Verify_D(FlashChip.FLASH_0, image));
            Assert.False(_client.Verify_D(FlashChip.FLASH_0, WriteImage(2)));
            Assert.False(_client.Blank_D(FlashChip.FLASH_0));
        }

        [Fact]
        public void BurnVerifyAndOptimizationBurn_OfAShortImage_LeaveEmptyBytesAfterIt()
        {
            var image = Path.Combine(Path.GetTempPath(), "spitool-test-short.bin");
            var imageBytes = File.ReadAllBytes(WriteImage(5)).Take(5000).ToArray();
            File.WriteAllBytes(image, imageBytes);
            // The expected dump is the 5000 image bytes followed by 65536 - 5000 = 60536 bytes of
            // 0xFF, since the chip was erased first.
            var expected = imageBytes.Concat(Enumerable.Repeat(byte.MaxValue, CHIP_SIZE - 5000)).ToArray();
            var dump = Path.Combine(Path.GetTempPath(), "spitool-test-short-dump.bin");
            Open(FlashChip.FLASH_1);
            _client.Erase_D(FlashChip.FLASH_1);

            _client.Burn_D(FlashChip.FLASH_1, image);
            _client.Dump_D(FlashChip.FLASH_1, dump);
            Assert.Equal(expected, File.ReadAllBytes(dump));
            Assert.True(_client.Verify_D(FlashChip.FLASH_1, image));

            _client.Erase_D(FlashChip.FLASH_1);
            _client.OptimizationBurn_D(FlashChip.FLASH_1, image);
            _client.Dump_D(FlashChip.FLASH_1, dump);
            Assert.Equal(expected, File.ReadAllBytes(dump));
        }

        [Fact]
        public void Erase_LeavesTheChipBlank()
        {
            Open(FlashChip.FLASH_1);
            _client.OptimizationBurn_D(FlashChip.FLASH_1, WriteImage(3));
            Assert.False(_client.Blank_D(FlashChip.FLASH_1));

            _client.Erase_D(FlashChip.FLASH_1);

            Assert.True(_client.Blank_D(FlashChip.FLASH_1));
        }

        [Fact]
        public void OptimizationBurn_OfAnImageDifferingInOneBlock_LeavesTheNewImage()
        {
            Open(FlashChip.FLASH_0);
            _client.OptimizationBurn_D(FlashChip.FLASH_0, WriteImage(4));
            var changed = WriteImage(4, 9);
            // The images must differ before the optimized burn, otherwise the final Verify would
            // prove nothing.
            Assert.False(_client.Verify_D(FlashChip.FLASH_0, changed));

            _client.OptimizationBurn_D(FlashChip.FLASH_0, changed);

            Assert.True(_client.Verify_D(FlashChip.FLASH_0, changed));
        }

        [Fact]
        public void WriteReadBytes_ReadsTheJedecIdOfTheSelectedChip()
        {
            Open(FlashChip.FLASH_0);

            Assert.Equal(new byte[] { 0xEF, 0x30, 0x10 }, _client.WriteReadBytes_D(new byte[] { 0x9F }, 3));
        }

        [Fact]
        public void FpgaReset_OpensTheChannel_AndClose_ClosesIt()
        {
            _client.Close_D();
            // With the channel closed, the stub driver rejects the handle, and the client sees
            // that as a fault.
            Assert.ThrowsAny<FaultException>(() => _client.WriteReadBytes_D(new byte[] { 0x9F }, 3));

            _client.FpgaReset_D();
            _client.WriteReadBytes_D(new byte[] { 0x9F }, 3);

            _client.Close_D();
            Assert.ThrowsAny<FaultException>(() => _client.WriteReadBytes_D(new byte[] { 0x9F }, 3));
        }

        [Fact]
        public void InitSpiChannel_FindsTheChannelBySerialNumber()
        {
            Assert.Contains("didn't find APS Device with serial number - NOSUCH",
                Fault(() => Open(FlashChip.FLASH_0, serialNumber: "NOSUCH")));

            // APS3000B is the serial number of the stub driver's second channel.
            Open(FlashChip.FLASH_0, serialNumber: "APS3000B");

            Assert.Equal(new byte[] { 0xEF, 0x30, 0x10 }, _client.WriteReadBytes_D(new byte[] { 0x9F }, 3));
        }

        [Fact]
        public void Service_RefusesConnectionsFromOtherHosts()
        {
            Open(FlashChip.FLASH_0);
            // Only the machine's non-loopback IPv4 addresses are tried. If the machine has none,
            // the loop does nothing and the test passes.
            foreach (var address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
            {
                Assert.ThrowsAny<SocketException>(() => new TcpClient().Connect(address, new Uri(Program.SERVICE_ADDRESS).Port));
            }
        }

        [Fact]
        public void Erase_Faults_WithoutAKnownFlashType_OrAnAnsweringChip()
        {
            // Opening with 0x123456 succeeds because Open is outside Fault, but the burner does
            // not know that ID, so Erase faults.
            Open(FlashChip.FLASH_0, 0x123456);
            Assert.Contains("Flash type not initialize", Fault(() => _client.Erase_D(FlashChip.FLASH_0)));

            Open(FlashChip.FLASH_0);
            // The channel is open with a known ID, but FlashChip.NONE has no flash in the stub
            // driver, so reads through it come back as zeros.
            Assert.Contains("chip not communicate with APS3", Fault(() => _client.Erase_D(FlashChip.NONE)));
        }
    }
}
