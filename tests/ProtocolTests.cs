/*
 * Unit tests for the protocol code, with no form or port involved. ProtocolHelper builds and
 * parses the 43-byte set/read frame, pulls frames out of a growing receive buffer, and parses hex
 * text. SerialPortConfig packs data bits, parity and stop bits into one byte. DeviceConfig names
 * the model.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// 读取、设置、发送所依赖的协议规则
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Changes a field on several ports and every numeric setting away from its default, so a
        /// round trip through a frame checks that the frame carries them.
        /// </summary>
        private static DeviceConfig SampleConfig()
        {
            var cfg = new DeviceConfig();
            cfg.Ports[0].BaudRate = 115200;
            cfg.Ports[1].DataBits = 7;
            cfg.Ports[1].Parity = Parity.Even;
            cfg.Ports[3].Parity = Parity.None;
            cfg.Ports[4].BaudRate = 1200;
            cfg.ReadInterval = 300;
            cfg.Timeout = 2500;
            cfg.MaxPacketLen = 64;
            cfg.CleanupTimeout = 30;
            cfg.Version = "1.0.1";
            return cfg;
        }

        [Fact]
        public void SetFrameLayout()
        {
            var cfg = new DeviceConfig();
            cfg.Version = "1.0.1";
            byte[] f = ProtocolHelper.BuildSetCommand(cfg);

            // Layout shown by the checks: AA at 0, then five 5-byte port records at 1–25 (index,
            // 3-byte big-endian baud rate, config byte; 9600 is 00 25 80 and 8O1 is 0B), then
            // seven bytes at 26–32 (500 as 01 F4, 1000 as 03 E8, 70, 0x08, 60), then an 8-byte
            // ASCII version padded with zeros at 33–40, a checksum at 41, and 5B at 42.
            Assert.Equal(43, f.Length);
            Assert.Equal(0xAA, f[0]);
            Assert.Equal(0x5B, f[42]);
            for (int i = 0; i < 5; i++)
                Assert.Equal(new byte[] { (byte)i, 0x00, 0x25, 0x80, 0x0B }, f.Skip(1 + i * 5).Take(5));
            Assert.Equal(new byte[] { 0x01, 0xF4, 0x03, 0xE8, 70, 0x08, 60 }, f.Skip(26).Take(7));
            Assert.Equal(Encoding.ASCII.GetBytes("1.0.1\0\0\0"), f.Skip(33).Take(8));
            // The checksum is the low byte of the sum of bytes 0–40.
            Assert.Equal((byte)(f.Take(41).Sum(b => b) & 0xFF), f[41]);

            cfg.Version = "1.2.3.4.5.6";
            // A version longer than 8 characters is cut to its first 8.
            Assert.Equal(Encoding.ASCII.GetBytes("1.2.3.4."), ProtocolHelper.BuildSetCommand(cfg).Skip(33).Take(8));
        }

        [Fact]
        public void ReadResponseRoundTripAndRejections()
        {
            DeviceConfig cfg = SampleConfig();
            byte[] frame = ProtocolHelper.BuildSetCommand(cfg);

            Assert.True(ProtocolHelper.ParseReadResponse(frame, out DeviceConfig back));
            // Comparing the rebuilt frames checks every encoded field at once.
            Assert.Equal(ProtocolHelper.BuildSetCommand(cfg), ProtocolHelper.BuildSetCommand(back));
            Assert.Equal(7, back.Ports[1].DataBits);
            Assert.Equal(Parity.Even, back.Ports[1].Parity);
            Assert.Equal(2500, back.Timeout);
            Assert.Equal("1.0.1", back.Version);

            // A 42-byte frame is rejected, and so are a wrong start byte and a wrong end byte.
            Assert.False(ProtocolHelper.ParseReadResponse(frame.Take(42).ToArray(), out _));
            byte[] badStart = (byte[])frame.Clone();
            badStart[0] = 0xAB;
            Assert.False(ProtocolHelper.ParseReadResponse(badStart, out _));
            byte[] badEnd = (byte[])frame.Clone();
            badEnd[42] = 0x5C;
            Assert.False(ProtocolHelper.ParseReadResponse(badEnd, out _));
            byte[] corrupted = (byte[])frame.Clone();
            // Byte 27 is the low byte of the read interval (300 is 01 2C). Flipping one bit there
            // leaves both ends intact, so only the checksum at 41 no longer matches.
            corrupted[27] ^= 0x01;
            Assert.False(ProtocolHelper.ParseReadResponse(corrupted, out _));
        }

        [Fact]
        public void ExtractFrameBranches()
        {
            // With no AA in the buffer, every byte is discarded and nothing is returned.
            var buffer = new List<byte> { 0x01, 0x02 };
            Assert.False(ProtocolHelper.TryExtractFrame(buffer, out _));
            Assert.Empty(buffer);

            // Junk before AA is dropped, and the partial AA 00 is kept until more bytes arrive.
            buffer.AddRange(new byte[] { 0x01, 0xAA, 0x00 });
            Assert.False(ProtocolHelper.TryExtractFrame(buffer, out _));
            Assert.Equal(new byte[] { 0xAA, 0x00 }, buffer);

            // AA 00 5B comes out as the 3-byte reply and empties the buffer.
            buffer.Add(0x5B);
            Assert.True(ProtocolHelper.TryExtractFrame(buffer, out byte[] ack));
            Assert.Equal(new byte[] { 0xAA, 0x00, 0x5B }, ack);
            Assert.Empty(buffer);

            // 帧头已到、末尾字节已到但不足一帧：等待
            byte[] frame = ProtocolHelper.BuildSetCommand(new DeviceConfig());
            // AA, 19 more frame bytes and then 5B make 21 bytes. Byte 2 is 25, not 5B, so they are
            // not taken as a short reply, and extraction waits for all 43 bytes.
            buffer.AddRange(frame.Take(20));
            buffer.Add(0x5B);
            Assert.False(ProtocolHelper.TryExtractFrame(buffer, out _));
            buffer.Clear();

            buffer.AddRange(frame);
            Assert.True(ProtocolHelper.TryExtractFrame(buffer, out byte[] whole));
            Assert.Equal(frame, whole);
            Assert.Empty(buffer);
        }

        [Fact]
        public void EndByteInsideFrameIsExtractedWhole()
        {
            // A read interval of 91 puts 5B at byte 27 (00 5B), and a cleanup timeout of 0x5B puts
            // another at 32. The frame still comes out whole at 43 bytes, and the AA 00 after it
            // stays in the buffer.
            DeviceConfig cfg = SampleConfig();
            cfg.ReadInterval = 91;
            cfg.CleanupTimeout = 0x5B;
            var buffer = new List<byte>(ProtocolHelper.BuildSetCommand(cfg)) { 0xAA, 0x00 };

            Assert.True(ProtocolHelper.TryExtractFrame(buffer, out byte[] frame));
            Assert.Equal(43, frame.Length);
            Assert.True(ProtocolHelper.ParseReadResponse(frame, out DeviceConfig back));
            Assert.Equal(91, back.ReadInterval);
            Assert.Equal(0x5B, back.CleanupTimeout);
            Assert.Equal(new byte[] { 0xAA, 0x00 }, buffer);
        }

        [Fact]
        public void HexStringParsing()
        {
            // Spaces, CR, LF and tabs are skipped, and case does not matter.
            Assert.True(ProtocolHelper.TryParseHexString(" aa 5B\r\n0A\t01 ", out byte[] bytes));
            Assert.Equal(new byte[] { 0xAA, 0x5B, 0x0A, 0x01 }, bytes);
            // An odd digit count, a non-hex character, and input that is only whitespace are all
            // rejected.
            Assert.False(ProtocolHelper.TryParseHexString("AA 5", out _));
            Assert.False(ProtocolHelper.TryParseHexString("AA G1", out _));
            Assert.False(ProtocolHelper.TryParseHexString(" \r\n", out _));
        }

        [Fact]
        public void ConfigByteBothWays()
        {
            // 8 data bits, odd parity and one stop bit give 0x0B.
            Assert.Equal(0x0B, SerialPortConfig.MakeConfigByte(8, Parity.Odd, StopBits.One));
            foreach (int bits in new[] { 5, 6, 7, 8 })
            {
                foreach (Parity parity in new[] { Parity.None, Parity.Even, Parity.Odd, Parity.Mark })
                {
                    // Data bits and parity survive the round trip for 5–8 bits and these four
                    // parities. Stop bits Two comes back as One.
                    byte b = SerialPortConfig.MakeConfigByte(bits, parity, StopBits.Two);
                    SerialPortConfig.ParseConfigByte(b, out int dataBits, out Parity p, out StopBits stop);
                    Assert.Equal(bits, dataBits);
                    Assert.Equal(parity, p);
                    Assert.Equal(StopBits.One, stop);
                }
            }
            // Space parity packs into the same byte as None.
            Assert.Equal(SerialPortConfig.MakeConfigByte(8, Parity.None, StopBits.One),
                SerialPortConfig.MakeConfigByte(8, Parity.Space, StopBits.One));
        }

        [Fact]
        public void UnknownModelByteIsNamed()
        {
            var cfg = new DeviceConfig();
            // A model byte that has no name is shown with its value in hex.
            Assert.Equal("DMS-RS485HUB", cfg.ModelName);
            cfg.ModelByte = 0x1F;
            Assert.Equal("未知型号(0x1F)", cfg.ModelName);
        }
    }
}
