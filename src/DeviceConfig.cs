/*
 * Holds a device's settings and converts each serial port's settings to and from the 5-byte block
 * used in protocol frames. SerialPortConfig packs a port index, a 24-bit big-endian baud rate and
 * one byte coding data bits and parity. DeviceConfig holds one such object per port, plus the
 * device-wide timing, size, model and version fields that ProtocolHelper writes and reads.
 */
using System;
using System.IO.Ports;

namespace BraveLix
{
    public class SerialPortConfig
    {
        public byte PortIndex;
        public int BaudRate;
        public int DataBits;
        public Parity Parity;
        public StopBits StopBits;

        public SerialPortConfig()
        {
            BaudRate = 9600;
            DataBits = 8;
            Parity = Parity.Odd;
            StopBits = StopBits.One;
        }

        /// <summary>
        /// The layout is index, then the baud rate's high, middle and low bytes, then the config
        /// byte. For example, 9600 (0x002580) becomes 00 25 80, and any rate above 0xFFFFFF loses
        /// its top byte.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] data = new byte[5];
            data[0] = PortIndex;
            data[1] = (byte)((BaudRate >> 16) & 0xFF);
            data[2] = (byte)((BaudRate >> 8) & 0xFF);
            data[3] = (byte)(BaudRate & 0xFF);
            data[4] = MakeConfigByte(DataBits, Parity, StopBits);
            return data;
        }

        /// <summary>
        /// Reads the five bytes at offset with no bounds check, so data must hold at least offset +
        /// 5 bytes.
        /// </summary>
        public static SerialPortConfig FromBytes(byte[] data, int offset)
        {
            SerialPortConfig sp = new SerialPortConfig();
            sp.PortIndex = data[offset];
            sp.BaudRate = (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            ParseConfigByte(data[offset + 4], out sp.DataBits, out sp.Parity, out sp.StopBits);
            return sp;
        }

        /// <summary>
        /// Data bits go in bits 0-1 and parity in bits 2-3, and stop bits are not stored. The
        /// defaults, 8 data bits and odd parity, give (2 &lt;&lt; 2) | 3 = 0x0B.
        /// </summary>
        public static byte MakeConfigByte(int dataBits, Parity parity, StopBits stopBits)
        {
            byte bits;
            switch (dataBits)
            {
                case 5: bits = 0; break;
                case 6: bits = 1; break;
                case 7: bits = 2; break;
                // Any value other than 5, 6 or 7 is coded as 8 data bits.
                default: bits = 3; break;
            }

            byte par;
            switch (parity)
            {
                case Parity.Even: par = 1; break;
                case Parity.Odd:  par = 2; break;
                case Parity.Mark: par = 3; break;
                // None and Space both code as 0, so Space reads back as None.
                default:          par = 0; break;
            }

            return (byte)((par << 2) | bits);
        }

        public static void ParseConfigByte(byte config, out int dataBits, out Parity parity, out StopBits stopBits)
        {
            int bitsCode = config & 0x03;
            int parCode = (config >> 2) & 0x03;

            switch (bitsCode)
            {
                case 0: dataBits = 5; break;
                case 1: dataBits = 6; break;
                case 2: dataBits = 7; break;
                default: dataBits = 8; break;
            }

            switch (parCode)
            {
                case 1: parity = Parity.Even; break;
                case 2: parity = Parity.Odd;  break;
                case 3: parity = Parity.Mark; break;
                default: parity = Parity.None; break;
            }

            // The config byte carries no stop-bit field, so every parsed port gets one stop bit.
            stopBits = StopBits.One;
        }
    }

    public class DeviceConfig
    {
        public SerialPortConfig[] Ports;
        public ushort ReadInterval;
        public ushort Timeout;
        public byte MaxPacketLen;
        public byte CleanupTimeout;
        public byte ModelByte;
        public string Version;

        public DeviceConfig()
        {
            // Each slot gets its own object whose PortIndex matches its array position.
            Ports = new SerialPortConfig[ProtocolHelper.PortCount];
            for (int i = 0; i < ProtocolHelper.PortCount; i++)
            {
                Ports[i] = new SerialPortConfig();
                Ports[i].PortIndex = (byte)i;
            }

            ReadInterval = 500;
            Timeout = 1000;
            MaxPacketLen = 70;
            CleanupTimeout = 60;
            ModelByte = 0x08;
            Version = "";
        }

        public string ModelName
        {
            get
            {
                switch (ModelByte)
                {
                    case 0x08: return "DMS-RS485HUB";
                    // Any other model byte yields a fallback text ending in the byte as two hex
                    // digits, e.g. 0x3F.
                    default: return string.Format("未知型号(0x{0:X2})", ModelByte);
                }
            }
        }
    }
}
