/*
 * Builds and parses the fixed 43-byte frames that carry a DeviceConfig, cuts frames from received
 * bytes, and converts bytes to and from hex text. BuildSetCommand writes the fields in a fixed
 * order, and ParseReadResponse reads the same positions back once VerifyChecksum passes.
 * TryExtractFrame modifies the caller's receive buffer in place, removing consumed or unusable
 * bytes from its front.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace BraveLix
{
    public static class ProtocolHelper
    {
        public const byte StartByte = 0xAA;
        public const byte EndByte = 0x5B;

        public const int VersionLength = 8;

        public const int FrameLength = 43;

        public const int PortCount = 5;

        /// <summary>
        /// Sets the order in which port blocks appear in a frame and which Ports slot each block
        /// fills; the 43-byte layout has room for exactly five entries.
        /// </summary>
        public static readonly byte[] PortIndexMap = new byte[] {0, 1, 2, 3, 4};

        public static byte[] BuildReadCommand()
        {
            return new byte[] { StartByte, EndByte };
        }

        public static byte[] BuildSetCommand(DeviceConfig config)
        {
            byte[] frame = new byte[FrameLength];
            int pos = 0;

            frame[pos++] = StartByte;

            foreach (byte idx in PortIndexMap)
            {
                byte[] portBytes = config.Ports[idx].ToBytes();
                Buffer.BlockCopy(portBytes, 0, frame, pos, 5);
                pos += 5;
            }

            // Two-byte fields are written big-endian: ReadInterval 500 (0x01F4) becomes 01 F4, and
            // Timeout 1000 becomes 03 E8.
            frame[pos++] = (byte)(config.ReadInterval >> 8);
            frame[pos++] = (byte)(config.ReadInterval & 0xFF);

            frame[pos++] = (byte)(config.Timeout >> 8);
            frame[pos++] = (byte)(config.Timeout & 0xFF);

            frame[pos++] = config.MaxPacketLen;
            frame[pos++] = config.ModelByte;
            frame[pos++] = config.CleanupTimeout;

            // The version is ASCII-encoded, cut to 8 bytes and zero-padded, so "1.0.1" fills 5
            // bytes followed by 3 zeros; a null or empty version leaves all 8 bytes zero.
            byte[] verBytes = new byte[VersionLength];
            if (!string.IsNullOrEmpty(config.Version))
            {
                byte[] verRaw = Encoding.ASCII.GetBytes(config.Version);
                Buffer.BlockCopy(verRaw, 0, verBytes, 0, Math.Min(verRaw.Length, VersionLength));
            }
            Buffer.BlockCopy(verBytes, 0, frame, pos, VersionLength);
            pos += VersionLength;

            // Here pos is 41, so the checksum covers bytes 0 to 40, start byte included, and lands
            // at index 41 before the end byte at 42.
            byte cs = CalculateChecksum(frame, 0, pos);
            frame[pos++] = cs;
            frame[pos++] = EndByte;

            return frame;
        }

        /// <summary>
        /// Sums the bytes as ints and keeps the low 8 bits, so a sum of 0x1F3 yields 0xF3; start +
        /// count must not exceed data.Length.
        /// </summary>
        public static byte CalculateChecksum(byte[] data, int start, int count)
        {
            int sum = 0;
            for (int i = start; i < start + count; i++)
                sum += data[i];
            return (byte)(sum & 0xFF);
        }

        public static bool VerifyChecksum(byte[] frame)
        {
            // Length, the start and end markers, and the checksum byte before the end byte, which
            // covers the same span that BuildSetCommand sums.
            if (frame == null || frame.Length < FrameLength) return false;
            if (frame[0] != StartByte || frame[frame.Length - 1] != EndByte) return false;

            return frame[frame.Length - 2] == CalculateChecksum(frame, 0, frame.Length - 2);
        }

        public static bool ParseReadResponse(byte[] frame, out DeviceConfig config)
        {
            config = null;
            if (frame == null || frame.Length < FrameLength) return false;
            if (frame[0] != StartByte || frame[frame.Length - 1] != EndByte) return false;

            if (!VerifyChecksum(frame)) return false;

            config = new DeviceConfig();
            int pos = 1;

            foreach (byte idx in PortIndexMap)
            {
                // Each port's PortIndex comes from the frame's own index byte, not from the slot
                // it is stored in.
                config.Ports[idx] = SerialPortConfig.FromBytes(frame, pos);
                pos += 5;
            }

            config.ReadInterval = (ushort)((frame[pos] << 8) | frame[pos + 1]);
            pos += 2;

            config.Timeout = (ushort)((frame[pos] << 8) | frame[pos + 1]);
            pos += 2;

            config.MaxPacketLen = frame[pos++];
            config.ModelByte = frame[pos++];
            config.CleanupTimeout = frame[pos++];

            byte[] verBytes = new byte[VersionLength];
            Buffer.BlockCopy(frame, pos, verBytes, 0, VersionLength);
            // Trailing zero padding is trimmed, and any byte above 0x7F decodes as '?'.
            config.Version = Encoding.ASCII.GetString(verBytes).TrimEnd('\0');
            pos += VersionLength;

            return true;
        }

        public static bool TryExtractFrame(List<byte> buffer, out byte[] frame)
        {
            frame = null;

            // With no start byte at all the whole buffer is discarded; otherwise, bytes before the
            // first start byte are dropped.
            int startIdx = buffer.IndexOf(StartByte);
            if (startIdx < 0)
            {
                buffer.Clear();
                return false;
            }

            if (startIdx > 0)
                buffer.RemoveRange(0, startIdx);

            // With no end byte yet the frame is incomplete, so the buffer is left for more data.
            int endIdx = buffer.IndexOf(EndByte);
            if (endIdx < 0)
                return false;

            if (endIdx < 1)
            {
                buffer.RemoveAt(0);
                return false;
            }

            // Start byte, one byte, end byte: these three are returned as a short frame.
            if (endIdx == 2)
            {
                frame = buffer.GetRange(0, 3).ToArray();
                buffer.RemoveRange(0, 3);
                return true;
            }

            // Any other end position, including one directly after the start byte, waits for
            // FrameLength bytes. The frame's end byte and checksum are not checked here;
            // VerifyChecksum or ParseReadResponse checks them.
            if (buffer.Count < FrameLength)
                return false;

            // A full frame is FrameLength bytes; an end-byte value inside the payload does not
            // shorten it.
            frame = buffer.GetRange(0, FrameLength).ToArray();
            buffer.RemoveRange(0, FrameLength);
            return true;
        }

        public static string BytesToHexString(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            // BitConverter gives uppercase pairs joined by hyphens, which become spaces; {0xAA,
            // 0x5B} gives "AA 5B".
            return BitConverter.ToString(data).Replace("-", " ");
        }

        public static bool TryParseHexString(string hex, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrWhiteSpace(hex)) return false;

            // Spaces, tabs and line breaks are removed, so "aa 5b\r\n" becomes "aa5b" and parses
            // to {0xAA, 0x5B}.
            hex = hex.Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");

            if (hex.Length % 2 != 0) return false;

            // Convert.ToByte throws on a non-hex pair, and the catch turns that into false while
            // bytes still refers to the partly filled array.
            try
            {
                bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string GetDefaultSetCommandHex()
        {
            DeviceConfig cfg = new DeviceConfig();
            cfg.Version = "1.0.1";
            // The frame is 43 bytes, so the text is 86 hex digits plus 42 spaces, 128 characters.
            byte[] cmd = BuildSetCommand(cfg);
            return BytesToHexString(cmd);
        }
    }
}
