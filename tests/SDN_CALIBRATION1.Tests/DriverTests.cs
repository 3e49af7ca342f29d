/*
 * Tests UARTI2c against a Python peer on a pseudo-terminal, and tests SDN.Calibration's decoding
 * of raw words and its weighted average. Transfer starts the peer with a log file and a queue of
 * hex replies, waits for the port link, opens UARTI2c on it, and does one write-read of 16 bytes
 * at slave 194. It returns the result together with every frame the peer logged. The finally block
 * stops the peer and removes its files even when the transfer throws.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SDN_CALIBRATION1.Tests
{
    /// <summary>UARTI2c against a recording peer on a pseudo-terminal, and SDN.Calibration's decoding.</summary>
    [Collection("bench")]
    public class DriverTests
    {
        /// <summary>
        /// This path is separate from Bench.Port, so the peer does not collide with the bridge.
        /// </summary>
        private const string PeerPort = "/dev/ttyUSB8";

        // Logs every frame it gets, one hex line each, and answers each with the next reply.
        private const string Peer = @"
import os, sys, tty
m, s = os.openpty(); tty.setraw(s)
if os.path.lexists(sys.argv[1]): os.remove(sys.argv[1])
os.symlink(os.ttyname(s), sys.argv[1])
replies = [bytes.fromhex(r) for r in sys.argv[3:]]
log = open(sys.argv[2], 'a'); buf = b''
while True:
    buf += os.read(m, 256)
    while len(buf) >= 2 and len(buf) >= buf[1] + 3:
        n = buf[1] + 3; log.write(buf[:n].hex() + '\n'); log.flush(); buf = buf[n:]
        if replies: os.write(m, replies.pop(0))
";

        private static (bool ok, byte[] rx, string[] frames) Transfer(byte[] tx, params string[] replies)
        {
            var log = Path.GetTempFileName();
            var peer = Bench.StartPython(new[] { "-c", Peer, PeerPort, log }.Concat(replies).ToArray());
            try
            {
                // The port link must exist before OpenPort is called.
                Bench.WaitFor(PeerPort);
                var i2c = new UARTI2C.UARTI2c();
                i2c.Name = PeerPort;
                Assert.Equal("", i2c.OpenPort());
                i2c.SlaveAddress = 194;
                // A null send array is passed with a count of 0.
                bool ok = i2c.I2CWriteRead((byte)(tx?.Length ?? 0), tx, 16, out byte[] rx);
                i2c.ClosePort();
                return (ok, rx, File.ReadAllLines(log));
            }
            finally
            {
                peer.Kill();
                peer.WaitForExit();
                File.Delete(PeerPort);
                File.Delete(log);
            }
        }

        [Fact]
        public void WriteReadSendsOneFrameAndRetriesAnI2cError()
        {
            var data = string.Concat(Enumerable.Range(1, 16).Select(b => b.ToString("x2")));
            // The first reply, "01", makes the driver send the same frame again. The second reply,
            // 00 followed by bytes 01 to 10, completes the transfer.
            var (ok, rx, frames) = Transfer(new byte[] { 0, 32 }, "01", "00" + data);
            Assert.True(ok);
            Assert.Equal(Enumerable.Range(1, 16).Select(b => (byte)b), rx);
            // header, length 5 + 2, command, slave 194, tx count, rx count 16, tx bytes, byte sum
            Assert.Equal(new[] { "1007c1c20200100020cc", "1007c1c20200100020cc" }, frames);
        }

        [Fact]
        public void WriteReadGivesUpAfterThreeTimeouts()
        {
            // With no replies the driver sends three frames and gives up, and rx is still 16 bytes
            // long.
            var (ok, rx, frames) = Transfer(new byte[] { 0, 32 });
            Assert.False(ok);
            Assert.Equal(3, frames.Length);
            Assert.Equal(16, rx.Length);
        }

        [Fact]
        public void ReadOnlyTransferWithNoSendArraySendsItsFrame()
        {
            var (ok, _, frames) = Transfer(null, "00" + new string('0', 32));
            Assert.True(ok);
            Assert.Equal(new[] { "1005c1c2000010a8" }, frames);
        }

        [Fact]
        public void RawWordsDecodeLowByteFirstIntoEightSampleSlots()
        {
            var sdn = new SDN.Calibration();
            // The frame is 12 bytes of words, low byte first: Vin 0x1234, Iin 2, Vout 3, Iout 4,
            // Temp 5, then 0xFFFF. The 9-byte buffer is refused.
            var frame = new byte[] { 0x34, 0x12, 2, 0, 3, 0, 4, 0, 5, 0, 0xFF, 0xFF };
            Assert.False(sdn.UpdateRawValues(new byte[9]));
            for (int i = 0; i < 8; i++)
            {
                // Each pass changes Vin's low byte, so slot i holds 0x1230 + i, and Vin_Raw ends
                // as 0x1237.
                frame[0] = (byte)(0x30 + i);
                Assert.True(sdn.UpdateRawValues(frame));
            }
            Assert.Equal(new[] { 0x1237, 2, 3, 4, 5 }, new[] { sdn.Vin_Raw, sdn.Iin_Raw, sdn.Vout_Raw, sdn.Iout_Raw, sdn.Temp_Raw });
            Assert.Equal(Enumerable.Range(0x1230, 8), sdn.rawbytesVin);
            // A ninth sample has no slot, but the *_Raw fields take it.
            frame[2] = 9;
            Assert.False(sdn.UpdateRawValues(frame));
            Assert.Equal(9, sdn.Iin_Raw);
            // UpdatedRaw empties the slots, so the next sample goes into slot 0.
            sdn.UpdatedRaw();
            Assert.True(sdn.UpdateRawValues(frame));
            Assert.Equal(9, sdn.rawbytesIin[0]);
        }

        [Fact]
        public void AverageWeighsTheLatestSampleMost()
        {
            var sdn = new SDN.Calibration();
            // The average weights slot i by i + 1 and divides by 36, the sum of 1 to 8. So 36 × 8
            // / 36 = 8, and the values 1 to 8 give (1² + … + 8²) / 36 = 204 / 36.
            Assert.Equal(8, sdn.CalculateMA(new[] { 0, 0, 0, 0, 0, 0, 0, 36 }));
            Assert.Equal(204 / 36.0, sdn.CalculateMA(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }), 12);
            sdn.rawbytesIout = new[] { 0, 0, 0, 0, 0, 0, 0, 36 };
            // Iout2Cal averages rawbytesIout with the same weights.
            Assert.Equal(8, sdn.Iout2Cal());
        }
    }
}
